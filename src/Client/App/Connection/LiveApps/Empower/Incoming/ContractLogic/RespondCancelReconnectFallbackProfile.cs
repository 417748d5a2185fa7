using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondCancelReconnectFallbackProfile : IncomingContractLogic<RespondGenericContract>
{
    public RespondCancelReconnectFallbackProfile(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The session stays on the fallback profile and is not offered the reconnect again.
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        RequireUserAction<ReconnectFallbackProfileAction>(statusProvider, Contract.Id).Submit();
        return null;
    }
}
