using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetMimeUrlContractLogic : IncomingContractLogic<UrlContract>
{
    public SetMimeUrlContractLogic(UrlContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Waits until the setup logic has contacted the controller and stored and selected the new
    /// profile; a failure becomes the call's error.
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        statusProvider.ShouldAutoLogin = Contract.AutoLogin;
        statusProvider.SetupLogic.CreateNewProfileAsync(Contract.Url).GetResult();
        return null;
    }
}
