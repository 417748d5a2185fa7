using System.Text.Json;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// Result of an authorization: the entitlement tokens and the settings the collective pushes with
/// them. ClaimsToken is set when the controller renewed the claims token on the way.
/// </summary>
public class AuthorizationData
{
    public List<EntitlementToken> Tokens { get; init; } = new();

    public ClaimsToken? ClaimsToken { get; init; }

    public List<JsonElement>? RingfenceRules { get; init; }

    public string? ProxyAutoConfigUrl { get; init; }

    public bool ProxyAutoConfigPersist { get; init; }

    public string? TrustedNetworkCheckDnsSuffix { get; init; }

    public ControllerDefinedClientSettings? ClientSettings { get; init; }

    public ProfileSettingsContract? ProfileSettings { get; init; }

    public string? HelpUrl { get; init; }

    public string? MessageOfTheDay { get; init; }

    public string? ClientUpdateUrl { get; init; }

    public bool ForceClientUpdate { get; init; }

    public IEnumerable<SiteEntitlements> SiteEntitlements => Tokens.Select(token => token.SiteEntitlements);

    /// <summary>
    /// The entitlement token of the named site, or null.
    /// </summary>
    public EntitlementToken? GetEntitlementTokenData(string siteName) => Tokens.Find(token => token.SiteInfo.Name == siteName);
}
