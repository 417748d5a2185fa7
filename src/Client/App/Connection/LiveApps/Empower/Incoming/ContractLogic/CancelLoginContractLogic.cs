/*
 * Cancels the first pending login action. An external sign-in leaves its in-progress state, and a
 * credentials sign-in goes back to waiting for user input. Every kind then stops authenticating
 * before the state is sent.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class CancelLoginContractLogic : IncomingContractLogic<EmptyContract>
{
    public CancelLoginContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        // With no login pending the call throws instead of sending any state.
        var loginAction = statusProvider.GetPendingConsumerActions().FindFirstLoginAction() ??
                          throw new InvalidOperationException("No pending login");
        if (loginAction is ExternalLoginAction externalLoginAction)
        {
            externalLoginAction.LoginInProgress = false;
        }
        else if (loginAction is CredentialsLoginAction)
        {
            // A sign-in that has not completed is not finished after the cancel.
            loginAction.WaitForUserInput();
        }
        // Also runs for login actions that are neither external nor credentials.
        loginAction.Authenticating = false;
        statusProvider.SendCurrentState();
        return null;
    }
}
