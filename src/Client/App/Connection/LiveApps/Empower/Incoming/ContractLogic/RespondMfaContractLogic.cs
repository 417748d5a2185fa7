/*
 * Copies the code from the contract's Pin into the Otp of the pending OtpAction with the
 * contract's id, then submits it and returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaContractLogic : IncomingContractLogic<RespondMfaContract>
{
    public RespondMfaContractLogic(RespondMfaContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        var action = RequireUserAction<OtpAction>(statusProvider, Contract.Id);
        // The contract's field is Pin, while the action's field is Otp.
        action.Otp = Contract.Pin;
        action.Submit();
        return null;
    }
}
