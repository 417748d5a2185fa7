// Stand-in for the controller server: its users, identity providers, sites and gateways, read from
// a small JSON file (camelCase).
using System.Text.Json;

namespace ControllerStub;

public class ControllerData
{
    public List<IdentityProviderData> IdentityProviders { get; set; } = new();

    public List<UserData> Users { get; set; } = new();

    public List<SiteData> Sites { get; set; } = new();

    public List<GatewayData> Gateways { get; set; } = new();

    /// <summary>
    /// Where the certificates of the users of a certificate identity provider are written at start.
    /// </summary>
    public string? UserCertificatesFolder { get; set; }

    /// <summary>
    /// Lifetime of the claims and entitlement tokens it issues; short ones show their renewal.
    /// </summary>
    public int TokenLifetimeSeconds { get; set; } = 3600;

    /// <summary>
    /// Shown to each user after sign-in.
    /// </summary>
    public string? MessageOfTheDay { get; set; }

    /// <summary>
    /// When set, the passwords expire this many days from now, and each sign-in warns about it.
    /// </summary>
    public int? PasswordExpiresInDays { get; set; }

    /// <summary>
    /// Signs an idle user out (0: never); with the network flag, also after no tunnel traffic.
    /// </summary>
    public int InactivityTimeoutMinutes { get; set; }

    public bool NetworkInactivityTimeoutEnabled { get; set; }

    /// <summary>
    /// A DNS suffix on which the client counts as on a trusted network and suspends.
    /// </summary>
    public string? TrustedNetworkCheckDnsSuffix { get; set; }

    /// <summary>
    /// Sent at sign-in with the search domains of the user's sites.
    /// </summary>
    public List<string> DnsServers { get; set; } = new();

    /// <summary>
    /// Profiles its administrator pushes with the entitlement tokens.
    /// </summary>
    public ProfileSettingsData? ProfileSettings { get; set; }

    /// <summary>
    /// An update file it serves, whose URL (with the force flag) goes with the entitlement tokens.
    /// </summary>
    public ClientUpdateData? ClientUpdate { get; set; }

    public static ControllerData Load(string path) =>
        JsonSerializer.Deserialize<ControllerData>(File.ReadAllText(path), JsonSerializerOptions.Web) ??
        throw new InvalidDataException($"'{path}' holds no controller data.");

    public IdentityProviderData? FindIdentityProvider(string name) =>
        IdentityProviders.Find(provider => provider.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Type is "Credentials", "Saml" or "Certificate", as the client's identity providers expect. SecondFactor
/// ("Totp", "Radius", "Push", "Fido2" or "Fido2Pin") is asked at sign-in, and again by authorization once
/// older than SecondFactorLifetimeSeconds (0: never).
/// </summary>
public record IdentityProviderData(Guid Id, string Name, string Type, string? SecondFactor = null,
    int SecondFactorLifetimeSeconds = 0);

/// <summary>
/// OtpSecret: the base32 secret of a user whose time-based codes are already set up.
/// </summary>
public record UserData(string Username, string Password, string IdentityProvider, List<string> Sites,
    string? OtpSecret = null);

/// <summary>
/// Apps: the app shortcuts an entitlement opens, by entitlement name.
/// </summary>
public record SiteData(Guid Id, string Name, List<string> Routes, List<string> Gateways, List<string> Entitlements,
    List<string>? DnsSearchDomains = null, Dictionary<string, List<AppData>>? Apps = null);

public record AppData(string Id, string DisplayName, string Uri);

public record GatewayData(string Name, string Host);

public record ProfileSettingsData(bool ControlledByAdmin, bool Force, bool? Silent, List<PushedProfileData> Profiles);

/// <summary>
/// A profile link (Url), or this controller's own link for one of its identity providers.
/// </summary>
public record PushedProfileData(string Name, string? Url, string? IdentityProvider, string? Grouping, int Priority);

/// <summary>
/// Port 0 takes a free port for the plain HTTP download.
/// </summary>
public record ClientUpdateData(string File, bool Force, int Port = 0);
