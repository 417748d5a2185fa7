/*
 * Finds the profile named by the contract among the setup logic's profiles and starts its removal,
 * returning null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RemoveProfileContractLogic : IncomingContractLogic<SetProfileContract>
{
    public RemoveProfileContractLogic(SetProfileContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        // Matches on ExtractedId; an unknown profile throws instead of being ignored.
        var profile = statusProvider.SetupLogic.ListProfiles().FirstOrDefault(p => p.ExtractedId == Contract.Profile) ??
                      throw new InvalidOperationException($"No profile '{Contract.Profile}'");
        statusProvider.SetupLogic.RemoveProfileAsync(profile);
        return null;
    }
}
