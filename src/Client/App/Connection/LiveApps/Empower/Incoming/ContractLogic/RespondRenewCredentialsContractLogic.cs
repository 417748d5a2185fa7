using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCredentialsContractLogic : IncomingContractLogic<RespondCredentialsContract>
{
    public RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider) =>
        throw new NotImplementedException("[mfa]");
}
