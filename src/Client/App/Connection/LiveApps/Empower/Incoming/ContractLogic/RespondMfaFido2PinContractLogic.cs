/*
 * Puts the contract's Pin into Fido2Pin of the pending OtpAction with the contract's id and
 * submits it, then returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaFido2PinContractLogic : IncomingContractLogic<RespondMfaContract>
{
    public RespondMfaFido2PinContractLogic(RespondMfaContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        var action = RequireUserAction<OtpAction>(statusProvider, Contract.Id);
        // Fido2Pin is set rather than Otp, unlike the code answer that uses the same contract
        // type.
        action.Fido2Pin = Contract.Pin;
        action.Submit();
        return null;
    }
}
