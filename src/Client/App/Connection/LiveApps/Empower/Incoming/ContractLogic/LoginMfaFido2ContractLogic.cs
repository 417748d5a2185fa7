using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaFido2ContractLogic : IncomingContractLogic<EmptyContract>
{
    public LoginMfaFido2ContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider) =>
        throw new NotImplementedException("[mfa]");
}
