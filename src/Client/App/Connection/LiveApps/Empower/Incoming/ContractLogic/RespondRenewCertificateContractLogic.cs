/*
 * Submits the pending TokenRenewalAction named by the contract's id with no PIN or password set,
 * and returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCertificateContractLogic : IncomingContractLogic<RespondGenericContract>
{
    public RespondRenewCertificateContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        // The same action type serves the PIN and password renewals, which set a value first.
        RequireUserAction<TokenRenewalAction>(statusProvider, Contract.Id).Submit();
        return null;
    }
}
