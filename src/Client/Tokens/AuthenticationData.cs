/*
 * Carries everything a successful authentication returned, set once through the constructor into
 * get-only properties. The lists are stored as passed, not copied, so whoever built them can still
 * change their contents. TokenProvider adopts ClaimsToken from it when the data is assigned.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// Result of a successful authentication: the claims token and what the controller sent with it.
/// </summary>
public class AuthenticationData
{
    /// <summary>
    /// No argument is checked; a null passed for a non-nullable parameter is stored as it is.
    /// </summary>
    public AuthenticationData(ClaimsToken claimsToken, List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums, string? onBoardingCookie, List<string> dnsServers,
        List<string> dnsSearchDomains, bool blockLocalDnsRequests, bool enforceWindowsNetworkProfileAsDomain,
        PasswordWarningContract? passwordWarning, int inactivityTimeoutMinutes, bool networkInactivityTimeoutEnabled)
    {
        ClaimsToken = claimsToken;
        OnDemandClaims = onDemandClaims;
        DeviceScriptChecksums = deviceScriptChecksums;
        OnBoardingCookie = onBoardingCookie;
        DnsServers = dnsServers;
        DnsSearchDomains = dnsSearchDomains;
        BlockLocalDnsRequests = blockLocalDnsRequests;
        EnforceWindowsNetworkProfileAsDomain = enforceWindowsNetworkProfileAsDomain;
        PasswordWarning = passwordWarning;
        InactivityTimeoutMinutes = inactivityTimeoutMinutes;
        NetworkInactivityTimeoutEnabled = networkInactivityTimeoutEnabled;
    }

    /// <summary>
    /// Fixed for the object's lifetime; a later replacement through TokenProvider.ClaimsToken does
    /// not update it.
    /// </summary>
    public ClaimsToken ClaimsToken { get; }

    public List<OnDemandClaimContract> OnDemandClaims { get; }

    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; }

    public string? OnBoardingCookie { get; }

    public List<string> DnsServers { get; }

    public List<string> DnsSearchDomains { get; }

    public bool BlockLocalDnsRequests { get; }

    public bool EnforceWindowsNetworkProfileAsDomain { get; }

    public PasswordWarningContract? PasswordWarning { get; }

    /// <summary>
    /// Stored as given; this type does not interpret zero or negative values.
    /// </summary>
    public int InactivityTimeoutMinutes { get; }

    public bool NetworkInactivityTimeoutEnabled { get; }
}
