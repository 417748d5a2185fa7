using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;
/// <summary>
/// Represents a login action with username and password
/// </summary>
public class CredentialsLoginAction : AuthenticationLoginAction
{
    /// <summary>
    /// The credentials that user wants to login with.
    /// </summary>
    public string? Username { get; set; }
    /// <summary>
    /// In ServiceResponse this is filled with a clone, so the action owns its copy apart from the
    /// stored credentials.
    /// </summary>
    public SecureBytes? Password { get; set; }

    /// <summary>
    /// Stored credentials are read and submitted with RememberMe turned on. When none are stored,
    /// null username and password are submitted.
    /// </summary>
    public override void ServiceResponse(IConfiguratorManager configurationManager) {
        Credentials? credentials = configurationManager.GetCredentials();
        Username = credentials?.Username;
        Password = credentials?.SecurePassword?.Clone();
        RememberMe = true;
        UseStoredCredentials = false;
        Submit();
    }
}
