/*
 * Copies the user name, password, remember-me flag and stored-credentials flag from the contract
 * onto the pending credentials login action. It then submits the action with SubmitWithLinks,
 * sends the current state and returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCredentialsContractLogic : IncomingContractLogic<LoginCredentialsContract>
{
    private readonly string? _cryptoKey;

    public LoginCredentialsContractLogic(LoginCredentialsContract contract, string? cryptoKey) : base(contract)
    {
        _cryptoKey = cryptoKey;
    }

    /// <summary>
    /// Hands the user's answer to the pending credentials prompt; the session signs in with it.
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        var loginAction = RequireLoginAction<CredentialsLoginAction>(statusProvider);
        loginAction.Username = Contract.Username;
        // A null or empty password becomes null rather than an empty SecureBytes, so the login
        // action sees one value for both.
        loginAction.Password = string.IsNullOrEmpty(Contract.Password) ? null : new SecureBytes(Contract.Password);
        loginAction.RememberMe = Contract.RememberMe;
        loginAction.UseStoredCredentials = Contract.UseStoredCredentials;
        loginAction.SubmitWithLinks();
        statusProvider.SendCurrentState();
        return null;
    }
}
