/*
 * Writes the contract's code into the pending OnBoardingOtpAction, submits it with SubmitWithLinks
 * and sends the current state, returning null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaCodeContractLogic : IncomingContractLogic<LoginMfaCodeContract>
{
    public LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Answers the sign-in's second-factor prompt with the code.
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        var action = RequireLoginAction<OnBoardingOtpAction>(statusProvider);
        // The code goes into Otp; the FIDO2 PIN handler takes the same contract type but writes
        // Fido2Pin.
        action.Otp = Contract.Pin;
        action.SubmitWithLinks();
        statusProvider.SendCurrentState();
        return null;
    }
}
