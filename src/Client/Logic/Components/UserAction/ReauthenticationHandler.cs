/*
 * Handles prompts that make a signed-in user authenticate again. ConsumeAsync picks the prompt
 * kind from an identity provider: the session's for a token renewal, replacing any earlier renewal
 * prompt, or the one RemedyProvider resolves for an enter-password remedy. ProcessAsync takes the
 * answer: a renewal stores it on the session's provider and runs the renewal's callback, while a
 * remedy answer is checked by the controller in Validate. A refused or failed answer re-posts the
 * prompt with an error through Ask; an external sign-in opens a browser link and goes on when the
 * local server receives the provider's answer.
 */
using System.Security.Cryptography;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Asks a signed-in user to authenticate again (password, certificate with or without its PIN, or the
/// external identity provider in the browser): for a gateway's enter-password remedy, whose answer the
/// controller checks for the remedy's claim, and for a token renewal, after which the controller logic
/// signs in again with what was given.
/// </summary>
public sealed class ReauthenticationHandler : UserActionLifeCycleHandler, IDisposable
{
    private readonly IActionCenterSession _actionCenter;
    private readonly ControllerApi _controllerApi;
    private readonly LoginData _loginData;
    /// <summary>
    /// Created at the first external sign-in and reused later; its local server runs until Dispose.
    /// </summary>
    private ExternalSignIn? _externalSignIn;

    public ReauthenticationHandler(UserActionLifeCycleLogic logic, IActionCenterSession actionCenter,
        ControllerApi controllerApi, LoginData loginData) : base(logic)
    {
        _actionCenter = actionCenter;
        _controllerApi = controllerApi;
        _loginData = loginData;
    }

    public override Task ConsumeAsync(IConsumable consumable, ConsumableProperties props)
    {
        switch (consumable)
        {
            case TokenRenewalConsumable renewal:
                // From the session's provider: credentials, SAML, a certificate needing a PIN, and
                // anything else as a plain certificate.
                var type = _loginData.IdentityProvider switch
                {
                    CredentialProvider => "renewCredentials",
                    SamlProvider => "renewExternal",
                    CertificateProvider { SecureCertificate.RequiresPin: true } => "renewCertificatePin",
                    _ => "renewCertificate"
                };
                // Only one renewal prompt stands at a time; earlier ones are removed before the
                // new one is posted.
                Logic.RemoveRequests(typeof(TokenRenewalAction));
                RequestAction(new TokenRenewalAction(type, renewal.OnRenewalFinished), props);
                break;
            case RemedyEnterPassword remedy:
                var properties = remedy.RemedyProperties;
                // SAML gets the browser prompt; a certificate needing a PIN with none cached asks
                // for it, other certificates sign with the cached PIN or none, and anything else
                // asks for a password. Signing waits in a callback.
                Ui.ProviderActions.UserAction action = RemedyProvider(properties) switch
                {
                    SamlProvider => new EnterPasswordExternalAction(remedy.ActionIdentifier, remedy.Message, properties,
                        properties.Name, remedy.GroupId),
                    CertificateProvider { SecureCertificate: { RequiresPin: true, CachedPin: null } } certificate =>
                        new EnterPasswordCertificatePinAction(remedy.ActionIdentifier, remedy.Message, properties,
                            pin => Sign(certificate, pin), remedy.GroupId),
                    CertificateProvider certificate => new EnterPasswordCertificateAction(remedy.ActionIdentifier,
                        remedy.Message, properties, () => Sign(certificate, null), remedy.GroupId),
                    _ => new EnterPasswordCredentialsAction(remedy.ActionIdentifier, remedy.Message, properties, remedy.GroupId)
                };
                RequestAction(action, props);
                break;
        }

        return Task.CompletedTask;
    }

    public override Task ProcessAsync(IUserAction action)
    {
        switch (action)
        {
            case TokenRenewalAction renewal:
                Renew(renewal);
                break;
            case EnterPasswordCredentialsAction credentials:
                Validate(credentials, () => new EnterPasswordInfo(credentials.RemedyProperties) { Password = credentials.Password });
                break;
            // The answer is built inside Validate, so a cryptographic failure while signing
            // becomes a certificate error on the prompt.
            case EnterPasswordCertificateAction certificate:
                Validate(certificate, () => new EnterPasswordInfo(certificate.RemedyProperties)
                {
                    SignedData = certificate.CreateSignedDataFunction()
                });
                break;
            // A missing PIN is passed as an empty string.
            case EnterPasswordCertificatePinAction certificatePin:
                Validate(certificatePin, () => new EnterPasswordInfo(certificatePin.RemedyProperties)
                {
                    SignedData = certificatePin.CreateSignedDataFunction(certificatePin.Pin ?? string.Empty)
                });
                break;
            case EnterPasswordExternalAction external:
                // Forced, so the provider asks again even with a live browser session; the
                // returned SAML response is then checked like any other answer.
                SignInExternally(RemedyProvider(external.RemedyProperties).Name, external, true, samlResponse =>
                    Validate(external, () => new EnterPasswordInfo(external.RemedyProperties) { SamlToken = samlResponse }));
                break;
        }

        return Task.CompletedTask;
    }

    public void Dispose() => _externalSignIn?.Dispose();

    /// <summary>
    /// The remedy may name another identity provider of the controller than the session's; a
    /// certificate is only at hand through the session's.
    /// </summary>
    private IdentityProvider RemedyProvider(RemedyProperties properties)
    {
        // An empty id, no match, the session's own provider or any certificate provider resolves
        // to the session's provider; otherwise a default provider is built from the controller's
        // entry.
        var named = properties.ProviderId == Guid.Empty ? null : _controllerApi.FetchIdentityProviderById(properties.ProviderId);
        return named == null || named.Name == _loginData.IdentityProvider.Name || named.Type == IdentityProvider.CertificateType
            ? _loginData.IdentityProvider
            : IdentityProvider.CreateDefaultProviderFromContract(named);
    }

    /// <summary>
    /// The renewal's answer goes to the session's identity provider, which the controller logic
    /// signs in with next.
    /// </summary>
    private void Renew(TokenRenewalAction action)
    {
        switch (_loginData.IdentityProvider)
        {
            // An empty password keeps the prompt open with an error instead of renewing.
            case CredentialProvider credentials when string.IsNullOrEmpty(action.Password):
                Ask(action, new ErrorMessage(DisplayMessages.InvalidPassword));
                return;
            case CredentialProvider credentials:
                // The session's username is kept; only the password is replaced.
                credentials.Credentials = new Credentials(credentials.Username, new SecureBytes(action.Password));
                break;
            case SamlProvider saml:
                // Not forced, so an existing browser session may answer at once; the renewal
                // finishes only in the callback, hence the return.
                SignInExternally(saml.Name, action, false, samlResponse =>
                {
                    saml.SamlResponse = samlResponse;
                    FinishRenewal(action);
                });
                return;
            case CertificateProvider certificate:
                try
                {
                    // Signs now with the given PIN, or the cached one, storing fresh signed data
                    // on the provider; a crypto or unsupported failure asks again.
                    Sign(certificate, action.Pin);
                }
                catch (Exception e) when (e is CryptographicException or NotSupportedException)
                {
                    Ask(action, new ErrorMessage(DisplayMessages.CertificateFailed));
                    return;
                }

                break;
        }

        // Other provider kinds finish without storing anything.
        FinishRenewal(action);
    }

    private void FinishRenewal(TokenRenewalAction action)
    {
        // The prompt is removed before the callback runs.
        Logic.RemoveRequest(action);
        action.OnRenewalFinished();
    }

    private void Validate(Ui.ProviderActions.UserAction action, Func<EnterPasswordInfo> answer)
    {
        ErrorMessage error;
        try
        {
            // True removes the prompt; false leaves the controller's error for Ask.
            if (_controllerApi.ValidateEnterPassword(answer(), out error))
            {
                Logic.RemoveRequest(action);
                return;
            }
        }
        catch (Exception e) when (e is CryptographicException or NotSupportedException)
        {
            error = new ErrorMessage(DisplayMessages.CertificateFailed);
        }

        Ask(action, error);
    }

    private void Ask(Ui.ProviderActions.UserAction action, ErrorMessage? error)
    {
        action.ErrorMessage = error;
        RequestAction(action, new ConsumableProperties());
    }

    /// <summary>
    /// Without a PIN, the one cached for the certificate is used.
    /// </summary>
    private SignedData Sign(CertificateProvider provider, string? pin)
    {
        // The controller URL's host goes into the signing; the result is read back from the
        // provider's SignedData.
        provider.Sign(_loginData.ControllerUrl.Url.Host, pin ?? provider.SecureCertificate?.CachedPin);
        return provider.SignedData!;
    }

    /// <summary>
    /// The UI opens the link; the prompt waits until the identity provider's answer comes back.
    /// </summary>
    private void SignInExternally(string providerName, Ui.ProviderActions.UserAction action, bool force, Action<string> onAnswer)
    {
        // One server serves every external prompt; Start points its next answer at the latest
        // callback.
        _externalSignIn ??= new ExternalSignIn();
        _actionCenter.SendSamlLink(_externalSignIn.Start(_loginData.ControllerUrl, providerName, force, onAnswer), null);
        // Posted again without an error so it stays up while the browser sign-in runs.
        Ask(action, null);
    }
}
