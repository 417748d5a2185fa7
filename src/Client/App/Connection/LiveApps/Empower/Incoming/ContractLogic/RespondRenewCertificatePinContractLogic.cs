/*
 * Sets the contract's Pin on the pending TokenRenewalAction with the contract's id, submits it and
 * returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCertificatePinContractLogic : IncomingContractLogic<RespondCertificatePinContract>
{
    public RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        var action = RequireUserAction<TokenRenewalAction>(statusProvider, Contract.Id);
        // Only the PIN is set here; the password renewal uses the same action but fills Password
        // instead.
        action.Pin = Contract.Pin;
        action.Submit();
        return null;
    }
}
