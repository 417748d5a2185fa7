/*
 * Handles a user-action contract by having the action center from RequireActionCenter activate the
 * action with the contract's Id, and returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class ActivateActionContractLogic : IncomingContractLogic<UserActionContract>
{
    public ActivateActionContractLogic(UserActionContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        RequireActionCenter(statusProvider).ActivateAction(Contract.Id);
        return null;
    }
}
