/*
 * Passes the UI's KeepCredentials flag to the StatusProvider and returns null; no session or
 * pending action is required.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetKeepCredentialsContractLogic : IncomingContractLogic<SetKeepCredentialsContract>
{
    public SetKeepCredentialsContractLogic(SetKeepCredentialsContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        // The flag is forwarded as it is, whether true or false.
        statusProvider.SetKeepCredentials(Contract.KeepCredentials);
        return null;
    }
}
