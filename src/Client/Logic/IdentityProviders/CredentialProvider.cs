/*
 * Holds the user name and password for a credentials sign-in and writes them into the login
 * contract.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with user name and password.
/// </summary>
public class CredentialProvider : IdentityProvider, IRememberMe
{
    public CredentialProvider(string name) : base(name)
    {
    }

    public Credentials? Credentials { get; set; }

    public bool RememberMe { get; set; }

    public override bool RequireUiAction => Credentials == null || Credentials.IsNullOrEmpty();

    public override void DiscardToken(bool force = false)
    {
        // Without force the credentials stay, so RequireUiAction stays false and a later sign-in
        // can reuse them.
        if (force)
        {
            Credentials = null;
        }
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        // Falls back to the provider's own Username when the credentials, or their username, are
        // null.
        contract.Username = Credentials?.Username ?? Username;
        contract.Password = Credentials?.Password;
        return contract;
    }
}
