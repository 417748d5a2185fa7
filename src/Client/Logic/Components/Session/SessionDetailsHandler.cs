using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Keeps the session's UI model up to date from the token store and the sites, and tells the UI
/// bridge when it changed.
/// </summary>
public class SessionDetailsHandler
{
    private AuthorizationData? _authorizationData;
    private List<string> _sitesSummary = new();
    private List<string> _unreachableSites = new();

    public event Action? OnWebStatusUpdated;
    public event Action? OnSessionDetailsUpdated;
    public event Action<List<string>, List<string>>? OnSitesUnreachableUpdated;

    public SessionDetails SessionDetails { get; private set; } = new();

    public void OnNewClaimsToken(AuthenticationData authenticationData)
    {
        SessionDetails.Username = authenticationData.ClaimsToken.Info.Username;
        NotifyUpdated();
    }

    public void OnClaimsTokenExpired()
    {
        SessionDetails.Username = null;
        NotifyUpdated();
    }

    public Task OnNewEntitlementTokensAsync(AuthorizationData authorizationData)
    {
        _authorizationData = authorizationData;
        NotifyUpdated();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The unreachable sites are reported anew after the resume.
    /// </summary>
    public void Suspend(bool byPolicy)
    {
        _unreachableSites = new List<string>();
        SessionDetails.Suspended = true;
        SessionDetails.SuspendedByPolicy = byPolicy;
        NotifyUpdated();
    }

    public void Resume()
    {
        SessionDetails.Suspended = false;
        SessionDetails.SuspendedByPolicy = false;
        NotifyUpdated();
    }

    public void OnPortalBannerShown()
    {
        SessionDetails.PortalBannerShown = true;
        NotifyUpdated();
    }

    /// <summary>
    /// Called on every connected tick; the UI is told only when a site, its description, its
    /// entitlement count or its state changed. When the sites that are not up change (not while
    /// suspended), the sites that are up are told which are not.
    /// </summary>
    public void UpdateSites(List<Site>? sites)
    {
        var newSites = sites ?? new List<Site>();
        var unreachableSites = newSites.Where(site => site.State != SiteStatus.Up).Select(site => site.Name).ToList();
        if (!SessionDetails.Suspended && !unreachableSites.SequenceEqual(_unreachableSites))
        {
            _unreachableSites = unreachableSites;
            OnSitesUnreachableUpdated?.Invoke(newSites.Where(site => site.State == SiteStatus.Up).Select(site => site.Name).ToList(),
                unreachableSites);
        }

        var summary = newSites.Select(site => $"{site.Name}|{site.Description}|{site.EntitlementCount}|{site.State}").ToList();
        if (summary.SequenceEqual(_sitesSummary))
        {
            return;
        }

        _sitesSummary = summary;
        SessionDetails.Sites = newSites;
        NotifyUpdated();
    }

    /// <summary>
    /// After logout; the portal banner stays acknowledged.
    /// </summary>
    public void CleanUp()
    {
        _authorizationData = null;
        _sitesSummary = new List<string>();
        _unreachableSites = new List<string>();
        SessionDetails = new SessionDetails { PortalBannerShown = SessionDetails.PortalBannerShown };
        NotifyUpdated();
    }

    /// <summary>
    /// The entitlements per site, as written into the log package.
    /// </summary>
    public IEnumerable<SiteEntitlements> GetEntitlementsContracts() =>
        _authorizationData?.SiteEntitlements ?? Enumerable.Empty<SiteEntitlements>();

    private void NotifyUpdated() => OnSessionDetailsUpdated?.Invoke();
}
