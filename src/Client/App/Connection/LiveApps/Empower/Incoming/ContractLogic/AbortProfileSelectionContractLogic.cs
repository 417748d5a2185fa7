/*
 * Handles an empty-contract call by telling the StatusProvider to abort the profile selection, and
 * returns null as its result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class AbortProfileSelectionContractLogic : IncomingContractLogic<EmptyContract>
{
    public AbortProfileSelectionContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        statusProvider.AbortProfileSelection();
        return null;
    }
}
