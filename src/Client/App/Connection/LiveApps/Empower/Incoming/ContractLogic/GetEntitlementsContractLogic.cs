/*
 * Answers an empty-contract call with what GetEntitlementsContracts on the session details handler
 * returns; that value, not null, is the call's result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class GetEntitlementsContractLogic : IncomingContractLogic<EmptyContract>
{
    public GetEntitlementsContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider) =>
        statusProvider.SessionDetailsHandler.GetEntitlementsContracts();
}
