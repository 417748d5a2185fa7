/*
 * Switches to the profile named in the contract through the StatusProvider and returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetProfileContractLogic : IncomingContractLogic<SetProfileContract>
{
    public SetProfileContractLogic(SetProfileContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        // The name is forwarded unchecked, so whether it exists is left to SwitchProfile.
        statusProvider.SwitchProfile(Contract.Profile);
        return null;
    }
}
