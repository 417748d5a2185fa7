using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// The session's site configuration and the site statuses the VPN driver reports.
    /// </summary>
    public interface ISiteStatusProvider
    {
        event SiteConfigUpdatedDelegate OnSiteConfigUpdated;

        bool Suspended { get; }

        SiteConfig? SiteConfig { get; }

        Sites Sites { get; set; }

        bool ArePrerequisitesFulfilled();

        List<DisconnectedGateway> PopDisconnectedSites();

        void SetAllSitesDisconnected();
    }
}
