/*
 * Copies the contract's Refresh flag onto the pending certificate login action and submits it,
 * then returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificateRefreshLogic : IncomingContractLogic<LoginCertificateContract>
{
    public LoginCertificateRefreshLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The session reads the user's certificates again and shows the choice anew.
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        var loginAction = RequireLoginAction<CertificateLoginAction>(statusProvider);
        loginAction.Refresh = Contract.Refresh;
        // Uses Submit, not SubmitWithLinks as the certificate PIN handler does, and sends no state
        // afterwards.
        loginAction.Submit();
        return null;
    }
}
