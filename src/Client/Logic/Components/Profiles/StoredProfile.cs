/*
 * Converts a Profile to and from a flat JSON record for secure storage. FromProfile flattens the
 * controller URL into its URL and Spa parts and reduces the identity provider to its name plus a
 * type string, and ToJson serializes the result. FromJson and ToProfile reverse that path,
 * building a fresh default identity provider from the stored name and type.
 */
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A profile as it is kept in secure storage; the identity provider is rebuilt from its name and
/// kind.
/// </summary>
internal class StoredProfile
{
    public string Name { get; set; }

    public Uri ControllerUrl { get; set; }

    public string? Spa { get; set; }

    public string? CaFingerprint { get; set; }

    public string IdentityProviderName { get; set; }

    public string IdentityProviderType { get; set; }

    public int Priority { get; set; }

    public string? ConfiguringCollective { get; set; }

    public string? Grouping { get; set; }

    /// <summary>
    /// The type string is picked by the provider's runtime class: a CertificateProvider stores the
    /// certificate type, a SamlProvider stores the SAML type, and any other provider falls back to
    /// the credentials type.
    /// </summary>
    public static StoredProfile FromProfile(Profile profile) => new()
    {
        Name = profile.Name,
        ControllerUrl = profile.ControllerUrl.Url,
        Spa = profile.ControllerUrl.Spa,
        CaFingerprint = profile.CaFingerprint,
        IdentityProviderName = profile.IdentityProvider.Name,
        IdentityProviderType = profile.IdentityProvider switch
        {
            CertificateProvider => IdentityProvider.CertificateType,
            SamlProvider => IdentityProvider.SamlType,
            _ => IdentityProvider.CredentialsType
        },
        Priority = profile.Priority,
        ConfiguringCollective = profile.ConfiguringCollective,
        Grouping = profile.Grouping
    };

    /// <summary>
    /// A JSON literal null deserializes to null, and that is turned into a JsonException so callers
    /// such as Setup.Preload can catch and skip it just like malformed JSON.
    /// </summary>
    public static StoredProfile FromJson(string json) =>
        JsonSerializer.Deserialize<StoredProfile>(json) ?? throw new JsonException("Empty stored profile");

    public string ToJson() => JsonSerializer.Serialize(this);

    public Profile ToProfile()
    {
        var identityProvider = IdentityProvider.CreateDefaultProviderFromContract(
            new ProviderNameObject { Name = IdentityProviderName, Type = IdentityProviderType });
        return new Profile(Name, new ControllerUrl(ControllerUrl, Spa), CaFingerprint, identityProvider, Priority,
            ConfiguringCollective, Grouping);
    }
}
