using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class VerifyUserApprovalContractLogic : IncomingContractLogic<VerifyUserApprovalContract>
{
    public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The approval is queued to the setup logic, which stores it on its next turn.
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        statusProvider.SetupLogic.AcceptUserApprovalAsync();
        return null;
    }
}
