/*
 * Handles an app-triggered contract by passing its Id to AppTriggered on the action center from
 * RequireActionCenter, and returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class AppTriggeredContractLogic : IncomingContractLogic<AppTriggeredContract>
{
    public AppTriggeredContractLogic(AppTriggeredContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        RequireActionCenter(statusProvider).AppTriggered(Contract.Id);
        return null;
    }
}
