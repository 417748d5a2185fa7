using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificateContractLogic : IncomingContractLogic<LoginCertificateContract>
{
    public LoginCertificateContractLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Signs in with the certificate of this thumbprint; the session asks for its PIN when needed.
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        var loginAction = RequireLoginAction<CertificateLoginAction>(statusProvider);
        loginAction.SetCertificateThumbprint(Contract.Thumbprint);
        loginAction.SubmitWithLinks();
        statusProvider.SendCurrentState();
        return null;
    }
}
