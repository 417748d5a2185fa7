/*
 * Writes the contract's Pin into the pending OnBoardingOtpAction's Fido2Pin, submits the action
 * with SubmitWithLinks and sends the current state, returning null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaFido2PinContractLogic : IncomingContractLogic<LoginMfaCodeContract>
{
    public LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Hands the PIN the security key asks for during the sign-in.
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        var action = RequireLoginAction<OnBoardingOtpAction>(statusProvider);
        // Stored as Fido2Pin, not as Otp as in the code handler that takes the same contract type.
        action.Fido2Pin = Contract.Pin;
        action.SubmitWithLinks();
        statusProvider.SendCurrentState();
        return null;
    }
}
