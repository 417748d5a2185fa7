using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewExternalContractLogic : IncomingContractLogic<RespondGenericContract>
{
    public RespondRenewExternalContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Opens the external identity provider's sign-in for the renewal (a samlLink follows).
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        RequireUserAction<TokenRenewalAction>(statusProvider, Contract.Id).Submit();
        return null;
    }
}
