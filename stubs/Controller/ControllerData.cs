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

    public static ControllerData Load(string path) =>
        JsonSerializer.Deserialize<ControllerData>(File.ReadAllText(path), JsonSerializerOptions.Web) ??
        throw new InvalidDataException($"'{path}' holds no controller data.");

    public IdentityProviderData? FindIdentityProvider(string name) =>
        IdentityProviders.Find(provider => provider.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Type is "Credentials", "Saml" or "Certificate", as the client's identity providers expect.
/// </summary>
public record IdentityProviderData(Guid Id, string Name, string Type);

public record UserData(string Username, string Password, string IdentityProvider, List<string> Sites);

public record SiteData(Guid Id, string Name, List<string> Routes, List<string> Gateways, List<string> Entitlements);

public record GatewayData(string Name, string Host);
