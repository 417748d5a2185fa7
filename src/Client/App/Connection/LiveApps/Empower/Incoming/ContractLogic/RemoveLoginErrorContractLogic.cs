/*
 * Clears the error message of the first pending login action if there is one. With no login
 * pending, the null-conditional call does nothing, and the current state is sent either way.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RemoveLoginErrorContractLogic : IncomingContractLogic<RespondGenericContract>
{
    public RemoveLoginErrorContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        statusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.RemoveErrorMessage();
        statusProvider.SendCurrentState();
        return null;
    }
}
