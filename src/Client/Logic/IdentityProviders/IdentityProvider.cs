using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// An identity provider of a collective: how the user signs in there. Each kind builds its own
/// sign-in request.
/// </summary>
public abstract class IdentityProvider
{
    public const string CredentialsType = "Credentials";
    public const string SamlType = "Saml";
    public const string CertificateType = "Certificate";

    protected IdentityProvider(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public string? Username { get; set; }

    /// <summary>
    /// The username was filled in before the user signed in (remembered or configured).
    /// </summary>
    public bool IsPreloggedIn { get; set; }

    /// <summary>
    /// True when signing in again needs the user (no stored secret to send).
    /// </summary>
    public abstract bool RequireUiAction { get; }

    /// <summary>
    /// Drops the one-time sign-in data; force also drops what would be reused (stored credentials).
    /// </summary>
    public virtual void DiscardToken(bool force = false)
    {
    }

    public virtual LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        return new LoginContract
        {
            ProviderName = Name,
            Username = Username,
            DeviceInfo = deviceInfo
        };
    }

    /// <exception cref="ErrorMessageException">If the provider kind is not supported.</exception>
    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract)
    {
        switch (contract.Type)
        {
            case CredentialsType:
                return new CredentialProvider(contract.Name);
            case SamlType:
                return new SamlProvider(contract.Name);
            case CertificateType:
                return new CertificateProvider(contract.Name);
            default:
                Log.Warn($"Identity provider '{contract.Name}' has the unsupported type '{contract.Type}'.");
                throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        }
    }

    /// <summary>
    /// Logged; carries no secret.
    /// </summary>
    public override string ToString() => $"{Name} ({GetType().Name})";
}
