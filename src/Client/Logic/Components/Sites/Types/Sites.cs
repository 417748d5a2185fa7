using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Site statuses keyed by site name, as the VPN driver reports them.
    /// </summary>
    public class Sites
    {
        public Dictionary<string, SiteStatus>? Statuses { get; }

        public Sites()
        {
            Statuses = new Dictionary<string, SiteStatus>();
        }

        public Sites(Dictionary<string, SiteStatus>? statuses)
        {
            Statuses = statuses;
        }
    }
}
