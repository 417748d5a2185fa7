/*
 * Accepts the pending ReconnectFallbackProfileAction named by the contract's id and submits it;
 * the UI cannot decline through this call, and it returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondReconnectFallbackProfile : IncomingContractLogic<RespondGenericContract>
{
    public RespondReconnectFallbackProfile(RespondGenericContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        var action = RequireUserAction<ReconnectFallbackProfileAction>(statusProvider, Contract.Id);
        // Always true, because the contract carries no choice, only the id.
        action.Accepted = true;
        action.Submit();
        return null;
    }
}
