/*
 * Holds the controller's answer to a sign-in request. Every list starts empty, so a reader sees
 * null only if something assigns null.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Answer to every sign-in style request. Lists default to empty when the controller omits them.
/// </summary>
public class AuthenticationResponseContract
{
    /// <summary>
    /// Has no default, so it stays null until it is set.
    /// </summary>
    public string ClaimsToken { get; set; }

    public List<OnDemandClaimContract> OnDemandClaims { get; set; } = new();

    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = new();

    public List<string> VerifiedDnsNamesJwts { get; set; } = new();

    public string? OnBoardingCookie { get; set; }

    public List<string> DnsServers { get; set; } = new();

    public List<string> DnsSearchDomains { get; set; } = new();

    public bool BlockLocalDnsRequests { get; set; }

    public bool EnforceWindowsNetworkProfileAsDomain { get; set; }

    public PasswordWarningContract? PasswordWarning { get; set; }

    /// <summary>
    /// Defaults to zero when the answer leaves it out.
    /// </summary>
    public int InactivityTimeoutMinutes { get; set; }

    public bool NetworkInactivityTimeoutEnabled { get; set; }
}
