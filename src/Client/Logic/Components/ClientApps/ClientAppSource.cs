using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Where the gateways of a session hand in the apps they report (app-update), for the session's
/// client-app logic.
/// </summary>
public class ClientAppSource
{
    /// <summary>
    /// A site's gateway reported the site's apps (site name, apps).
    /// </summary>
    public event Action<string, List<ClientApp>>? OnAppsUpdated;

    public void UpdateApps(string siteId, List<ClientApp> apps) => OnAppsUpdated?.Invoke(siteId, apps);
}
