/*
 * Sets the password from the UI on the pending TokenRenewalAction with the contract's id, submits
 * it and returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCredentialsContractLogic : IncomingContractLogic<RespondCredentialsContract>
{
    public RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : base(contract)
    {
    }

    public override object? Execute(StatusProvider statusProvider)
    {
        var action = RequireUserAction<TokenRenewalAction>(statusProvider, Contract.Id);
        // Password is set rather than Pin, on the same action type that the certificate renewal
        // fills.
        action.Password = Contract.Password;
        action.Submit();
        return null;
    }
}
