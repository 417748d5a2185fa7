/*
 * Handles a user-action contract by having the action center from RequireActionCenter deactivate
 * the action with the contract's Id, and returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class DeactivateActionContractLogic : IncomingContractLogic<UserActionContract>
{
    public DeactivateActionContractLogic(UserActionContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        RequireActionCenter(statusProvider).DeactivateAction(Contract.Id);
        return null;
    }
}
