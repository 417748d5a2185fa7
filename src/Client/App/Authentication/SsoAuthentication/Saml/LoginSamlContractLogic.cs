using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Authentication.SsoAuthentication.Saml;

/// <summary>
/// Starts the sign-in at an external identity provider; the link to open comes back to this live
/// app as samlLink.
/// </summary>
public class LoginSamlContractLogic : IncomingContractLogic<LoginSamlContract>
{
    public LoginSamlContractLogic(LoginSamlContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        var loginAction = RequireLoginAction<ExternalLoginAction>(statusProvider);
        loginAction.LiveAppInstance = Contract.LiveAppInstance;
        loginAction.SwitchUser = Contract.SwitchUser;
        loginAction.LoginInProgress = true;
        loginAction.SubmitWithLinks();
        return null;
    }
}
