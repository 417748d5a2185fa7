using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCredentialsContractLogic : IncomingContractLogic<LoginCredentialsContract>
{
    private readonly string? _cryptoKey;

    public LoginCredentialsContractLogic(LoginCredentialsContract contract, string? cryptoKey) : base(contract)
    {
        _cryptoKey = cryptoKey;
    }

    public override object? Execute(StatusProvider statusProvider) =>
        throw new NotImplementedException("[sign-in]");
}
