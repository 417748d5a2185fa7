/*
 * Submits the pending OnBoardingOtpAction unchanged with SubmitWithLinks, then sends the current
 * state. The empty contract carries no data, and the result is null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaPushContractLogic : IncomingContractLogic<EmptyContract>
{
    public LoginMfaPushContractLogic(EmptyContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Sends the sign-in's push; the sign-in waits for its approval.
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        RequireLoginAction<OnBoardingOtpAction>(statusProvider).SubmitWithLinks();
        statusProvider.SendCurrentState();
        return null;
    }
}
