/*
 * Drives one gateway logic per site on each pass. SynchronizeSites rebuilds the site-to-gateway
 * map only when the driver's statuses changed, processes every gateway logic, and sets Working
 * while any of them still needs an update. It then checks whether every configured site has been
 * down long enough to raise OnAllSitesUnavailable. Site lists come from the status provider's
 * config, but connection state comes from the gateway logics, so a site counts as connected only
 * when it has a logic reporting IsConnected.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Keeps one gateway logic per site that the VPN driver reports connected, to the gateway the
/// driver chose, and processes them on each pass.
/// </summary>
public class SitesLogic : IDisposable
{
    private readonly IGatewayLogicFactory _gatewayLogicFactory;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly ClientAppSource _clientAppSource;
    /// <summary>
    /// Keyed by site name.
    /// </summary>
    private readonly Dictionary<string, IGatewayLogic> _gatewayLogics = new();

    public event Action? OnAllSitesUnavailable;

    private const int AllSitesDownSeconds = 30;
    private double? _allSitesDownSince;

    /// <summary>
    /// Stays Working until a SynchronizeSites pass finds that no gateway logic needs an update.
    /// </summary>
    public LogicStatus Status { get; private set; } = LogicStatus.Working;

    public SitesLogic(IGatewayLogicFactory gatewayLogicFactory, ISiteStatusProvider siteStatusProvider,
        ClientAppSource clientAppSource)
    {
        _gatewayLogicFactory = gatewayLogicFactory;
        _siteStatusProvider = siteStatusProvider;
        _clientAppSource = clientAppSource;
    }

    /// <summary>
    /// An empty Sites with hasChanged set tears every gateway logic down.
    /// </summary>
    public void SynchronizeSites(Sites.Types.Sites sites, bool hasChanged, Time currentTime)
    {
        if (hasChanged)
        {
            // A null status map is treated as empty, so every existing gateway logic is disposed
            // and none is created.
            UpdateGatewayLogics(sites.Statuses ?? new Dictionary<string, SiteStatus>());
        }

        foreach (var gatewayLogic in _gatewayLogics.Values)
        {
            gatewayLogic.Process(currentTime);
        }

        Status = _gatewayLogics.Values.Any(gatewayLogic => gatewayLogic.NeedsUpdate) ? LogicStatus.Working : LogicStatus.Idle;
        CheckAllSitesDown(currentTime);
    }

    /// <summary>
    /// Sites none of which has been connected for a while make the collective count as
    /// unavailable, once per while.
    /// </summary>
    private void CheckAllSitesDown(Time currentTime)
    {
        var sites = GetSites();
        // An empty or missing site list, or any site with a connected gateway logic, resets the
        // timer, so only a non-empty, fully down set of sites is timed.
        if (sites is not { Count: > 0 } ||
            sites.Any(site => _gatewayLogics.TryGetValue(site.Name, out var gatewayLogic) && gatewayLogic.IsConnected))
        {
            _allSitesDownSince = null;
            return;
        }

        _allSitesDownSince ??= currentTime.Seconds;
        // The timer starts at the first all-down pass. The event fires once more than 30 seconds
        // have passed, and the timer then restarts from now. With one pass per second from t=100,
        // it fires at t=131, then t=162, for as long as every site stays down.
        if (currentTime.Seconds - _allSitesDownSince > AllSitesDownSeconds)
        {
            Log.Warn($"No site has been reachable for {AllSitesDownSeconds} seconds.");
            _allSitesDownSince = currentTime.Seconds;
            OnAllSitesUnavailable?.Invoke();
        }
    }

    public List<Site>? GetSites()
    {
        return _siteStatusProvider.SiteConfig?.Sites;
    }

    public SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        var sites = GetSites();
        if (sites == null || sites.Count == 0)
        {
            return SessionLogic.ConnectedSitesStatus.None;
        }

        // Sites without a gateway logic count as not connected. For example, three sites with two
        // connected give Partially, and all three connected give All.
        var connected = sites.Count(site => _gatewayLogics.TryGetValue(site.Name, out var gatewayLogic) && gatewayLogic.IsConnected);
        if (connected == 0)
        {
            return SessionLogic.ConnectedSitesStatus.None;
        }

        return connected == sites.Count ? SessionLogic.ConnectedSitesStatus.All : SessionLogic.ConnectedSitesStatus.Partially;
    }

    /// <summary>
    /// The gateways of the fallback sites are told which sites the client cannot reach.
    /// </summary>
    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        foreach (var siteName in fallbackSites)
        {
            if (_gatewayLogics.TryGetValue(siteName, out var gatewayLogic))
            {
                gatewayLogic.NotifySitesUnreachableUpdated(unreachableSites);
            }
        }
    }

    public void ResetAllSitesDownTimeStamp() => _allSitesDownSince = null;

    public void Dispose()
    {
        foreach (var gatewayLogic in _gatewayLogics.Values)
        {
            gatewayLogic.Dispose();
        }
        _gatewayLogics.Clear();
    }

    private void UpdateGatewayLogics(Dictionary<string, SiteStatus> statuses)
    {
        // A site that went down, or moved to another gateway, loses its gateway logic.
        foreach (var (siteName, gatewayLogic) in _gatewayLogics.ToList())
        {
            // The loop runs over a ToList copy, so entries can be removed inside it. A site that
            // is missing from the statuses, is disconnected, or now reports a different gateway id
            // loses its logic; a moved site then gets a new logic in the second loop.
            if (!statuses.TryGetValue(siteName, out var status) || status.SiteState == SiteState.Disconnected ||
                status.GatewayId != gatewayLogic.GatewayName)
            {
                Log.Info($"Site '{siteName}' left gateway '{gatewayLogic.GatewayName}'.");
                gatewayLogic.Dispose();
                _gatewayLogics.Remove(siteName);
            }
        }

        foreach (var (siteName, status) in statuses)
        {
            // Sites that are disconnected, have no gateway id, or already have a logic are
            // skipped. When the factory returns null, the site stays without a logic until the
            // next changed update tries again.
            if (status.SiteState == SiteState.Disconnected || string.IsNullOrEmpty(status.GatewayId) ||
                _gatewayLogics.ContainsKey(siteName))
            {
                continue;
            }

            var gatewayLogic = _gatewayLogicFactory.CreateGatewayLogic(siteName, status.GatewayId,
                $"{siteName}/{status.GatewayId}", _clientAppSource);
            if (gatewayLogic == null)
            {
                Log.Warn($"Site '{siteName}' has no entitled gateway '{status.GatewayId}'.");
                continue;
            }

            _gatewayLogics[siteName] = gatewayLogic;
        }
    }
}
