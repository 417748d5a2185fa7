/*
 * Copies the reason the UI sent onto the pending ReasonAction with the contract's id and submits
 * it, then returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondReasonContractLogic : IncomingContractLogic<RespondReasonContract>
{
    public RespondReasonContractLogic(RespondReasonContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        var action = RequireUserAction<ReasonAction>(statusProvider, Contract.Id);
        // Set before Submit so the submitted action carries the reason, which is passed on
        // unchecked.
        action.Reason = Contract.Reason;
        action.Submit();
        return null;
    }
}
