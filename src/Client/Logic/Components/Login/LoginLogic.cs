/*
 * Drives one session's sign-in as a state machine that the caller polls through ProcessAsync. Each
 * poll either advances a pending second-factor prompt, posts the login prompt for the profile's
 * identity provider, submits it automatically, or prepares a submitted prompt and calls the
 * controller login API. Preparation means storing the credentials, signing with the certificate,
 * or waiting for the SAML answer. Every failure goes through Fail, which puts the error on the
 * prompt and reposts it, so later polls wait for the user again. Between polls, the action
 * center's cancel event, the FIDO2 handler and the local SAML HTTP server change the same prompts
 * and flags. StopSignIn, reached on success or from Dispose, unhooks the cancel handler and tears
 * down the FIDO2 handler and the SAML server.
 */
using System.Net;
using System.Security.Cryptography;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Http.Server;
using Shared.Http.Server.Factory;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Signs one session in: posts the login prompt for the profile's identity provider (or logs in
/// automatically), and on submission obtains the claims token, the entitlement tokens and the VPN
/// certificate through the controller login API. When the controller asks for a second factor, its
/// prompt takes the login prompt's place until it is answered.
/// </summary>
public class LoginLogic : IDisposable
{
    /// <summary>
    /// Lower and upper bound, in seconds, passed to the increasing retry timer for automatic
    /// sign-ins that could not reach the controller.
    /// </summary>
    private const int AutoLoginRetryMinSeconds = 2;
    private const int AutoLoginRetryMaxSeconds = 60;

    private readonly LoginData _loginData;
    private readonly Func<bool> _shouldAutoLogin;
    private readonly bool _isSso;
    private readonly IActionCenterSession _actionCenter;
    private readonly IControllerLoginApi _controllerLoginApi;
    private readonly ISecureStorage _secureStorage;
    private readonly AppSettings _appSettings;
    private readonly string _profileId;
    /// <summary>
    /// Restarted only when an automatic attempt fails with a connection error; ShouldAutoLogin
    /// checks HasTimedOut before each automatic attempt.
    /// </summary>
    private readonly RetryTimer _autoLoginRetryTimer = new RetryTimerIncreasing(AutoLoginRetryMinSeconds, AutoLoginRetryMaxSeconds);
    /// <summary>
    /// Its state changes arrive through HandleFido2StateChange; StopSignIn cleans it up.
    /// </summary>
    private readonly Fido2Handler _fido2Handler = new(new Fido2Communication());

    /// <summary>
    /// Created on the first poll and kept across failed attempts; it is never reset to null.
    /// </summary>
    private LoginAction? _loginAction;
    /// <summary>
    /// Non-null while a second factor is asked for; ProcessAsync then sends every poll to
    /// LoginWithOtpAsync instead of the login prompt.
    /// </summary>
    private OnBoardingOtpAction? _otpAction;
    /// <summary>
    /// Created with port 0 and its Port read back for the RelayState; it lives from the first
    /// external submission until StopSignIn.
    /// </summary>
    private HttpServer? _samlServer;
    /// <summary>
    /// Once true it never goes back to false, so ShouldAutoLogin refuses for the rest of this
    /// object's life.
    /// </summary>
    private bool _autoLoginStopped;

    public LoginLogic(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso, IActionCenterSession actionCenter,
        IControllerLoginApi controllerLoginApi, ISecureStorage secureStorage, AppSettings appSettings, string profileId)
    {
        _loginData = loginData;
        _shouldAutoLogin = shouldAutoLogin;
        _isSso = isSso;
        _actionCenter = actionCenter;
        _controllerLoginApi = controllerLoginApi;
        _secureStorage = secureStorage;
        _appSettings = appSettings;
        _profileId = profileId;
        // This subscription is removed again in StopSignIn.
        _actionCenter.OnAutoLoginCancelled += HandleAutoLoginCancelled;
        _fido2Handler.OnStateChange += HandleFido2StateChange;
    }

    /// <summary>
    /// True once signed in. The logout error is shown on the login prompt; after a
    /// credential-removing logout stored credentials are not used.
    /// </summary>
    public async Task<bool> ProcessAsync(ErrorMessage? logoutErrorMessage, bool credentialsRemoved, Time currentTime)
    {
        // The login prompt stays withdrawn until the second factor succeeds or falls back to it.
        if (_otpAction != null)
        {
            return await LoginWithOtpAsync(_otpAction);
        }

        // Only the first poll creates the prompt, so the logout error and credentialsRemoved
        // passed on later polls have no effect.
        if (_loginAction == null)
        {
            _loginAction = CreateLoginAction(credentialsRemoved);
            _loginAction.ErrorMessage = logoutErrorMessage;
            _actionCenter.RequestNewInput(_loginAction);
        }

        // Checked on every poll while the prompt waits, so after a connection failure the next
        // poll past the retry delay submits again.
        if (_loginAction.State == ActionState.WaitingForUserInput && ShouldAutoLogin(currentTime))
        {
            Log.Info($"Signing in automatically with '{_loginData.IdentityProvider}'.");
            ((AuthenticationLoginAction)_loginAction).AutoLoginOngoing = true;
            // An external sign-in is started once; the browser does the rest.
            _autoLoginStopped = _loginAction is ExternalLoginAction;
            _loginAction.SubmitWithLinks();
        }

        // Nothing more happens until the prompt is submitted, by the user or by the automatic path
        // just above.
        if (_loginAction.State != ActionState.Submitted)
        {
            return false;
        }

        // Each preparation returns false when it has already reposted the prompt (error, PIN
        // needed, refresh or browser opened); only true lets LoginAsync run.
        var ready = _loginAction switch
        {
            ExternalLoginAction externalLoginAction => PrepareExternalLogin(externalLoginAction),
            CertificateLoginAction certificateLoginAction => PrepareCertificateLogin(certificateLoginAction),
            CredentialsLoginAction credentialsLoginAction => PrepareCredentialsLogin(credentialsLoginAction),
            _ => false
        };
        return ready && await LoginAsync(currentTime);
    }

    /// <summary>
    /// Withdraws the login prompts this session posted.
    /// </summary>
    public void Dispose()
    {
        StopSignIn();
        // Every pending prompt of type LoginAction is withdrawn, whichever pass posted it.
        foreach (var action in _actionCenter.GetPendingConsumerActions().OfType<LoginAction>())
        {
            _actionCenter.RemoveRequest(action, true);
        }
    }

    /// <summary>
    /// Picks the prompt type from the provider type; the default branch casts to
    /// CredentialProvider, so any other provider type throws there.
    /// </summary>
    private LoginAction CreateLoginAction(bool credentialsRemoved)
    {
        var provider = _loginData.IdentityProvider;
        if (credentialsRemoved)
        {
            // A credential-removing logout also discards the provider's token before the new
            // prompt exists.
            provider.DiscardToken(true);
        }

        switch (provider)
        {
            case SamlProvider:
                return new ExternalLoginAction { Provider = provider.Name, Username = provider.Username };
            case CertificateProvider certificateProvider:
                // The certificate used last time is preselected by Id; if it is gone the first one
                // is chosen, and null when the list is empty.
                var certificates = FetchCertificates();
                return new CertificateLoginAction
                {
                    Certificates = certificates,
                    SelectedCertificate = certificates.Find(certificate => certificate.Id == certificateProvider.SecureCertificate?.Id) ??
                                          certificates.FirstOrDefault()
                };
            default:
                var credentialProvider = (CredentialProvider)provider;
                // Stored credentials are read only when the provider holds none in memory and no
                // credential-removing logout happened; loaded ones turn remember me on and mark
                // the provider as pre-logged-in.
                var stored = credentialsRemoved || credentialProvider.Credentials != null ? null : _secureStorage.FetchCredentials(_profileId);
                if (stored != null && !stored.IsNullOrEmpty())
                {
                    credentialProvider.Credentials = stored;
                    credentialProvider.RememberMe = true;
                    credentialProvider.Username = stored.Username;
                    credentialProvider.IsPreloggedIn = true;
                }

                return new CredentialsLoginAction
                {
                    Username = credentialProvider.Credentials?.Username ?? provider.Username,
                    RememberMe = credentialProvider.RememberMe
                };
        }
    }

    /// <summary>
    /// With the UI's consent (ready with auto-login) a provider that needs nobody signs in by
    /// itself, and an external one is opened when auto SAML is on. Cancelled or failed for another
    /// reason than the connection, it is not tried again by this login.
    /// </summary>
    private bool ShouldAutoLogin(Time currentTime)
    {
        // All three must hold: not stopped, the UI's consent, and an expired retry delay.
        if (_autoLoginStopped || !_shouldAutoLogin() || !_autoLoginRetryTimer.HasTimedOut(currentTime))
        {
            return false;
        }

        // SAML follows the AutoSaml setting; any other provider signs in by itself only when it
        // needs no UI action.
        return _loginData.IdentityProvider is SamlProvider ? _appSettings.AutoSaml : !_loginData.IdentityProvider.RequireUiAction;
    }

    private void HandleAutoLoginCancelled()
    {
        Log.Info("Automatic sign-in cancelled.");
        // The prompt is left as it is; the state is resent so the UI sees the change.
        _autoLoginStopped = true;
        _actionCenter.SendCurrentState();
    }

    private bool PrepareCredentialsLogin(CredentialsLoginAction action)
    {
        // An automatic submission carries no typed input, so the credentials loaded in
        // CreateLoginAction are used as they are.
        if (action.AutoLoginOngoing)
        {
            return true;
        }

        // Stored credentials are read again at submission time; missing or empty ones, typed or
        // stored, fail before the controller is contacted.
        var credentials = action.UseStoredCredentials
            ? _secureStorage.FetchCredentials(_profileId)
            : new Credentials(action.Username, action.Password);
        if (credentials == null || credentials.IsNullOrEmpty())
        {
            Fail(action, new ErrorMessage(DisplayMessages.InvalidPassword));
            return false;
        }

        var provider = (CredentialProvider)_loginData.IdentityProvider;
        provider.Credentials = credentials;
        provider.Username = credentials.Username;
        provider.RememberMe = action.RememberMe;
        return true;
    }

    /// <summary>
    /// The first submission opens the identity provider's page in the browser, whose answer comes
    /// back to a local HTTP server and submits the prompt again.
    /// </summary>
    private bool PrepareExternalLogin(ExternalLoginAction action)
    {
        // The second submission, made by HandleSamlResponse, finds the answer set and goes on to
        // LoginAsync.
        if (((SamlProvider)_loginData.IdentityProvider).SamlResponse != null)
        {
            return true;
        }

        // One server serves every attempt of this login; a repeated first submission reuses it.
        if (_samlServer == null)
        {
            _samlServer = HttpServerFactory.CreateServer(0, new SamlResponseExecutor(HandleSamlResponse), "SamlServer");
            _samlServer.Start();
        }

        var query = $"provider={Uri.EscapeDataString(_loginData.IdentityProvider.Name)}" +
                    $"&RelayState={Uri.EscapeDataString($"http://127.0.0.1:{_samlServer.Port}/")}" +
                    (action.SwitchUser ? "&ForceAuthn=true" : "");
        // HandleSamlResponse accepts an answer only while this flag is set; Fail clears it.
        action.LoginInProgress = true;
        _actionCenter.SendSamlLink(new Uri(_loginData.ControllerUrl.Url, "/saml/login?" + query).ToString(),
            action.LiveAppInstance);
        // Reposting the prompt and returning false ends this poll without calling the controller.
        _actionCenter.RequestNewInput(action);
        return false;
    }

    private bool HandleSamlResponse(string samlResponse)
    {
        // Runs when the HTTP server handles a request, not during a poll; a refusal here makes the
        // executor answer 400.
        if (_loginAction is not ExternalLoginAction { LoginInProgress: true } action)
        {
            Log.Warn("An identity provider answer came while no external sign-in is waiting.");
            return false;
        }

        Log.Info("The identity provider answered.");
        ((SamlProvider)_loginData.IdentityProvider).SamlResponse = samlResponse;
        // The new submission makes the next poll reach PrepareExternalLogin, which now finds the
        // answer.
        action.Submit();
        return true;
    }

    private bool PrepareCertificateLogin(CertificateLoginAction action)
    {
        var provider = (CertificateProvider)_loginData.IdentityProvider;
        // Refresh and cancel-PIN are UI requests carried by a submission; they reset the prompt's
        // flags and repost it without signing.
        if (action.Refresh || action.CancelPinUi)
        {
            if (action.Refresh)
            {
                action.Certificates = FetchCertificates();
                // Keeps the user's selection by Id across the refresh, or falls back to the first
                // certificate.
                action.SelectedCertificate = action.Certificates.Find(certificate => certificate.Id == action.SelectedCertificate?.Id) ??
                                             action.Certificates.FirstOrDefault();
            }

            action.Refresh = false;
            action.CancelPinUi = false;
            action.ShowPinUi = false;
            action.Authenticating = false;
            _actionCenter.RequestNewInput(action);
            return false;
        }

        // An automatic submission uses the provider's certificate as it is; a user submission must
        // have a selection, which the provider then adopts.
        if (!action.AutoLoginOngoing)
        {
            if (action.SelectedCertificate == null)
            {
                Fail(action, new ErrorMessage(DisplayMessages.CertificateFailed));
                return false;
            }

            if (action.CleanPin)
            {
                action.Pin = null;
                action.CleanPin = false;
            }

            // The provider's own instance keeps the PIN cached for it.
            if (action.SelectedCertificate.Id != provider.SecureCertificate?.Id)
            {
                provider.SecureCertificate = action.SelectedCertificate;
            }
        }

        // The ! assumes the provider has a certificate; for a user submission it was set just
        // above.
        var certificate = provider.SecureCertificate!;
        // A typed PIN, converted through NetworkCredential's Password, wins over the cached one;
        // the PIN field is shown only when the certificate needs a PIN and neither is there.
        var pin = action.Pin != null ? new NetworkCredential(string.Empty, action.Pin).Password : certificate.CachedPin;
        if (certificate.RequiresPin && pin == null)
        {
            action.ShowPinUi = true;
            action.Authenticating = false;
            _actionCenter.RequestNewInput(action);
            return false;
        }

        try
        {
            provider.Sign(_loginData.ControllerUrl.Url.Host, pin);
        }
        catch (Exception e) when (e is CryptographicException or NotSupportedException)
        {
            Log.Warn($"Certificate '{certificate.Id}' could not sign. {e.Message}");
            certificate.RemoveCertificatePin();
            action.Pin = null;
            action.ShowPinUi = certificate.RequiresPin;
            Fail(action, new ErrorMessage(DisplayMessages.CertificateFailed));
            return false;
        }

        // The PIN is cached only with the PinCaching setting, and only after a successful
        // signature.
        action.UsePinCaching = _appSettings.PinCaching;
        if (action.UsePinCaching && certificate.RequiresPin)
        {
            certificate.CachedPin = pin;
        }

        // The typed PIN is cleared from the prompt on this success path as well.
        action.Pin = null;
        return true;
    }

    private async Task<bool> LoginAsync(Time currentTime)
    {
        var action = (AuthenticationLoginAction)_loginAction!;
        // Snapshot of whether this attempt started automatically; the catch blocks and the final
        // check use this value.
        var autoLogin = action.AutoLoginOngoing;
        var provider = _loginData.IdentityProvider;
        // Published before the controller call, so the UI gets the current state while the call
        // runs.
        _actionCenter.SendCurrentState();
        try
        {
            // The controller is initialized once per login API; the out values are not used here.
            if (!_controllerLoginApi.IsControllerInitialized())
            {
                _controllerLoginApi.InitializeController(_loginData.ControllerUrl, null, provider.Name, null, out _, out _,
                    out _);
            }

            // The messages tell the login API which refusal text fits this provider type.
            await _controllerLoginApi.LoginAsync(_loginData, new AuthenticationDisplayMessages(provider switch
            {
                SamlProvider => DisplayMessages.SamlFailed,
                CertificateProvider => DisplayMessages.CertificateFailed,
                _ => DisplayMessages.InvalidPassword
            }));
        }
        catch (OnBoardingOtpException e)
        {
            Log.Info($"'{provider}' asks for a second factor.");
            // A second factor needs the user, so an automatic sign-in is not resumed after it.
            _autoLoginStopped |= autoLogin;
            action.AutoLoginOngoing = false;
            RequestOtp(action, e.OtpMessage, null);
            return false;
        }
        catch (Exception e)
        {
            Log.Warn($"Sign-in with '{provider}' failed. {e.Message}");
            provider.DiscardToken();
            // A controller that cannot be reached does not end an automatic sign-in: it is tried
            // again later.
            if (autoLogin && e is IOErrorMessageException or IOException)
            {
                // Example: the controller is unreachable during an automatic sign-in; the timer
                // restarts, AutoLoginOngoing stays true, and a later poll may submit again once
                // HasTimedOut holds.
                _autoLoginRetryTimer.RestartTimer(currentTime);
            }
            else
            {
                _autoLoginStopped |= autoLogin;
                action.AutoLoginOngoing = false;
            }

            Fail(action, e switch
            {
                ErrorMessageException errorMessageException => errorMessageException.ErrorMessage,
                IOException => new ErrorMessage(DisplayMessages.ControllerConnectionError),
                _ => new ErrorMessage(DisplayMessages.LoginFailed)
            });
            return false;
        }

        // A sign-in that finished after auto-login was cancelled, or after the prompt left the
        // submitted state, is undone. SAML is excluded because opening the browser always sets the
        // stop flag.
        if ((autoLogin && _autoLoginStopped && provider is not SamlProvider) || action.State != ActionState.Submitted)
        {
            Log.Info("Signed in, but the sign-in was cancelled meanwhile: signing out.");
            _controllerLoginApi.CleanUp();
            action.AutoLoginOngoing = false;
            action.Authenticating = false;
            _actionCenter.RequestNewInput(action);
            return false;
        }

        return SignedIn(action);
    }

    private bool SignedIn(LoginAction action)
    {
        var provider = _loginData.IdentityProvider;
        // Only credential sign-ins store or remove credentials.
        if (provider is CredentialProvider { Credentials: not null } credentialProvider)
        {
            KeepCredentials(credentialProvider);
        }

        Log.Info($"Signed in with '{provider}'.");
        // The sign-in is ended before the prompt is withdrawn, which closes the SAML server and
        // cleans up the FIDO2 handler.
        StopSignIn();
        _actionCenter.RemoveRequest(action);
        return true;
    }

    /// <summary>
    /// The second factor's prompt, for the seed the controller gives: a secret to set up, a challenge,
    /// a push or a security key. Without a seed the login prompt shows why.
    /// </summary>
    private void RequestOtp(LoginAction loginAction, string? message, ErrorMessage? error)
    {
        IOtpSeed seed;
        try
        {
            // If no seed can be had, the login prompt shows the error and no second-factor prompt
            // exists.
            seed = _controllerLoginApi.InitializeOnBoardingOtpSeed();
        }
        catch (Exception e)
        {
            Log.Warn($"The second factor could not be set up. {e.Message}");
            _otpAction = null;
            Fail(loginAction, e is ErrorMessageException errorMessageException
                ? errorMessageException.ErrorMessage
                : new ErrorMessage(DisplayMessages.LoginFailed));
            return;
        }

        _loginData.OnBoardingOtpSeed = seed;
        // The login prompt and any earlier second-factor prompt are withdrawn before the new one
        // is posted.
        _actionCenter.RemoveRequest(loginAction, true);
        if (_otpAction != null)
        {
            _actionCenter.RemoveRequest(_otpAction, true);
        }

        _otpAction = new OnBoardingOtpAction
        {
            Message = (seed as RadiusChallenge)?.ResponseMessage ?? message,
            Secret = (seed as SecretOtp)?.Secret,
            Barcode = (seed as SecretOtp)?.Barcode,
            OtpAuthUrl = (seed as SecretOtp)?.OtpAuthUrl,
            InputType = seed.InputType,
            Push = seed is PushOtp,
            FIDO2 = seed is FIDO2Otp,
            ErrorMessage = error
        };
        _actionCenter.RequestNewInput(_otpAction);
    }

    /// <summary>
    /// A refused answer asks again (with a new challenge, push or key challenge); a failure that
    /// allows no other try goes back to the login prompt.
    /// </summary>
    private async Task<bool> LoginWithOtpAsync(OnBoardingOtpAction action)
    {
        if (action.State != ActionState.Submitted)
        {
            return false;
        }

        var seed = _loginData.OnBoardingOtpSeed!;
        // This path runs while no answer is set; HandleFido2StateChange fills Otp and resubmits,
        // so the next pass skips it.
        if (action.FIDO2 && action.Otp == null)
        {
            // Without the key's answer yet, the submission starts the key or hands it the PIN.
            if (action.Fido2Pin != null)
            {
                _fido2Handler.Pin = action.Fido2Pin;
                action.Fido2Pin = null;
            }
            else if (!_fido2Handler.IsActive())
            {
                _fido2Handler.Initiate((FIDO2Otp)seed);
            }

            _actionCenter.RequestNewInput(action);
            return false;
        }

        // Example: a push seed with SendPassword sends the stored password, without it the literal
        // "push"; other seeds send what the user typed, and null becomes an empty string.
        var otp = seed is PushOtp push
            ? push.SendPassword ? (_loginData.IdentityProvider as CredentialProvider)?.Credentials?.Password : "push"
            : action.Otp;
        action.WaitingPush = action.Push;
        _actionCenter.SendCurrentState();
        try
        {
            // The callback reports a cancel once _otpAction no longer refers to this prompt, for
            // example after RequestOtp replaced it.
            await _controllerLoginApi.LoginWithOnBoardingOtpAsync(_loginData, otp ?? string.Empty, () => _otpAction != action);
        }
        catch (Exception e)
        {
            Log.Warn($"The second factor for '{_loginData.IdentityProvider}' was not accepted. {e.Message}");
            var error = e is ErrorMessageException errorMessageException
                ? errorMessageException.ErrorMessage
                : new ErrorMessage(DisplayMessages.LoginFailed);
            // When onboarding may be retried, a new seed and prompt are requested, and the refusal
            // is shown on the new prompt.
            if (e is OnBoardingFailedException { OnBoardingAllowed: true })
            {
                RequestOtp(_loginAction!, action.Message, error);
            }
            else
            {
                // Otherwise the second factor ends, and the login prompt withdrawn by RequestOtp
                // returns with the error.
                _otpAction = null;
                _actionCenter.RemoveRequest(action, true);
                Fail(_loginAction!, error);
            }

            return false;
        }

        _otpAction = null;
        _actionCenter.RemoveRequest(action);
        return SignedIn(_loginAction!);
    }

    /// <summary>
    /// The security key's progress shows on the prompt; its answer submits the prompt and is taken once.
    /// </summary>
    private void HandleFido2StateChange()
    {
        // Only a FIDO2 second-factor prompt reacts; events arriving at any other time are ignored.
        if (_otpAction is not { FIDO2: true } action)
        {
            return;
        }

        var (error, _) = _fido2Handler.Error;
        // The PIN field is shown when the key asks for a PIN or the last PIN was rejected.
        action.FIDO2PinRequired = _fido2Handler.Status == Fido2Status.PinRequired || error == DisplayMessages.FIDO2InvalidPinError;
        action.ErrorMessage = error == null ? null : new ErrorMessage(error);
        // Otp == null keeps the same answer from being taken twice; Reset readies the handler for
        // a later try.
        if (_fido2Handler.Status == Fido2Status.Success && action.Otp == null)
        {
            action.Otp = _fido2Handler.Result;
            _fido2Handler.Reset();
            action.SubmitWithLinks();
        }

        _actionCenter.SendCurrentState();
    }

    /// <summary>
    /// Remember me stores the credentials for the next start, unless the administrator's policy
    /// says otherwise; without it stored ones are removed.
    /// </summary>
    private void KeepCredentials(CredentialProvider provider)
    {
        // Example: policy Enabled stores the credentials even with remember me off, Disabled
        // removes them even with it on, and unset follows the checkbox.
        var keep = _loginData.ForceKeepMeSignedIn switch
        {
            Toggle.Enabled => true,
            Toggle.Disabled => false,
            _ => provider.RememberMe
        };
        if (keep)
        {
            _secureStorage.StoreCredentials(provider.Credentials!, _profileId);
        }
        else
        {
            _secureStorage.RemoveCredentials(_profileId);
        }
    }

    /// <summary>
    /// Every failure ends here: the error goes on the prompt, authenticating stops, an external
    /// prompt no longer waits for the browser, and the prompt is reposted for input.
    /// </summary>
    private void Fail(LoginAction action, ErrorMessage errorMessage)
    {
        action.ErrorMessage = errorMessage;
        action.Authenticating = false;
        if (action is ExternalLoginAction externalLoginAction)
        {
            externalLoginAction.LoginInProgress = false;
        }

        _actionCenter.RequestNewInput(action);
    }

    /// <summary>
    /// The platform's user certificates; none where it offers no certificate sign-in.
    /// </summary>
    private List<SecureCertificate> FetchCertificates()
    {
        try
        {
            return _secureStorage.FetchAuthenticationCertificates();
        }
        catch (NotImplementedException)
        {
            return new List<SecureCertificate>();
        }
    }

    /// <summary>
    /// Called on success and from Dispose; on a second call the SAML server is already null.
    /// </summary>
    private void StopSignIn()
    {
        _actionCenter.OnAutoLoginCancelled -= HandleAutoLoginCancelled;
        _fido2Handler.Cleanup();
        _samlServer?.Dispose();
        _samlServer = null;
    }
}
