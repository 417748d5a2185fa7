/*
 * Passes the answer to the PIN prompt of the pending certificate sign-in. It hides the PIN prompt,
 * submits the action with SubmitWithLinks and sends the current state.
 */
using System.Security;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificatePinContractLogic : IncomingContractLogic<LoginCertificateContract>
{
    public LoginCertificatePinContractLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Answers the PIN prompt of the certificate sign-in: the PIN, or a cancel that goes back to
    /// the choice of certificate.
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        var loginAction = RequireLoginAction<CertificateLoginAction>(statusProvider);
        // A cancel takes precedence, and any Pin in the contract is then ignored.
        if (Contract.CancelPin)
        {
            loginAction.SetCancelPin();
        }
        else
        {
            var pin = new SecureString();
            // A null Pin becomes an empty SecureString instead of failing.
            foreach (var character in Contract.Pin ?? string.Empty)
            {
                pin.AppendChar(character);
            }

            // Made read-only before it is handed to the login action, so no more characters can be
            // appended to it.
            pin.MakeReadOnly();
            loginAction.Pin = pin;
        }

        // Hidden in both branches, just before submitting.
        loginAction.ShowPinUi = false;
        loginAction.SubmitWithLinks();
        statusProvider.SendCurrentState();
        return null;
    }
}
