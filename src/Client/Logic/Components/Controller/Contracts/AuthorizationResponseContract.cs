/*
 * Plain data holder for the authorization answer, with no logic; the nullable members stay null
 * when the answer leaves them out.
 */
using System.Text.Json;
using Shared.Client.App;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Answer to the authorization request: the entitlement tokens and what the collective pushes
/// with them.
/// </summary>
public class AuthorizationResponseContract
{
    /// <summary>
    /// Starts as an empty list, so an answer without this field still gives a list rather than
    /// null.
    /// </summary>
    public List<string> EntitlementTokens { get; set; } = new();

    public string? ClaimsToken { get; set; }

    /// <summary>
    /// Kept as raw JSON elements, so each rule's shape is left to the code that reads them.
    /// </summary>
    public List<JsonElement>? RingfenceRules { get; set; }

    public string? ProxyAutoConfigUrl { get; set; }

    public bool ProxyAutoConfigPersist { get; set; }

    public string? TrustedNetworkCheckDnsSuffix { get; set; }

    public ControllerDefinedClientSettings? ClientSettings { get; set; }

    public ProfileSettingsContract? ProfileSettings { get; set; }

    public string? HelpUrl { get; set; }

    public string? MessageOfTheDay { get; set; }

    public string? ClientUpdateUrl { get; set; }

    public bool ForceClientUpdate { get; set; }
}
