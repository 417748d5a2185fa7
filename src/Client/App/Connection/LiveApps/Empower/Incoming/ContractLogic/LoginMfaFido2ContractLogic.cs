/*
 * Submits the pending OnBoardingOtpAction unchanged with SubmitWithLinks, then sends the current
 * state. The empty contract carries no data, and the result is null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaFido2ContractLogic : IncomingContractLogic<EmptyContract>
{
    public LoginMfaFido2ContractLogic(EmptyContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Starts the security key for the sign-in.
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        RequireLoginAction<OnBoardingOtpAction>(statusProvider).SubmitWithLinks();
        statusProvider.SendCurrentState();
        return null;
    }
}
