/*
 * Forwards the locale, OS, device id, browser details and host that the UI reports to the
 * StatusProvider in one call.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetSystemInformationContractLogic : IncomingContractLogic<SetSystemInformationContract>
{
    public SetSystemInformationContractLogic(SetSystemInformationContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The UI sends no version, so none is passed on.
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        // The contract fields keep their declared order, and the null slot sits between Os and
        // DeviceId.
        statusProvider.SetSystemInformation(Contract.Locale, Contract.Os, null, Contract.DeviceId, Contract.Browser,
            Contract.Host);
        return null;
    }
}
