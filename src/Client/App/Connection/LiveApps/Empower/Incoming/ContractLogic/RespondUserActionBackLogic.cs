using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondUserActionBackLogic : IncomingContractLogic<RespondGenericContract>
{
    public RespondUserActionBackLogic(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Back from the prompt the UI opened to the list of prompts.
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        RequireUserAction<IUserAction>(statusProvider, Contract.Id).Deactivate();
        statusProvider.SendCurrentState();
        return null;
    }
}
