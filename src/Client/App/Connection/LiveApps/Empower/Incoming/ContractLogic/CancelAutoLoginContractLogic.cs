/*
 * Handles an empty-contract call by having the action center from RequireActionCenter cancel the
 * automatic login, and returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class CancelAutoLoginContractLogic : IncomingContractLogic<EmptyContract>
{
    public CancelAutoLoginContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        RequireActionCenter(statusProvider).CancelAutoLogin();
        return null;
    }
}
