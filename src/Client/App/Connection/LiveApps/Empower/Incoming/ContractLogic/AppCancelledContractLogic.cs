/*
 * Handles an app-cancelled contract by passing its Id to AppCancelled on the action center from
 * RequireActionCenter, and returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class AppCancelledContractLogic : IncomingContractLogic<AppCancelledContract>
{
    public AppCancelledContractLogic(AppCancelledContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        RequireActionCenter(statusProvider).AppCancelled(Contract.Id);
        return null;
    }
}
