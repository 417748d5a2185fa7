/*
 * Sign-in options a prompt carries: remembering the user, stored credentials and automatic login.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public interface IAuthenticationsAction
{
    bool RememberMe { get; set; }

    bool UseStoredCredentials { get; set; }

    bool AutoLoginOngoing { get; set; }
}
