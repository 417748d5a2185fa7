/*
 * Runs the client's login against a controller: it sets up the controller connection and checks
 * its CA certificate against expected fingerprints, looks up the identity provider, authenticates,
 * then fetches entitlement tokens and a VPN certificate. InitializeController has to run first,
 * because it stores the controller URL and identity provider that EnsureOperationValid checks
 * before later steps. LoginAsync runs LoginControllerAsync, RetrieveEntitlementToken and
 * UpdateVpnToken in that order. When the controller asks for an on-boarding OTP,
 * LoginWithOnBoardingOtpAsync takes the place of the first step. Library and HTTP exceptions are
 * turned into ErrorMessageException or IOErrorMessageException carrying display messages, and many
 * failure paths raise OnCollectiveFailoverTriggered.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using DnsClient;

using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Holds the login state for one controller at a time in _controllerUrl and _identityProvider.
    /// CleanUp resets both, so the instance goes back to its uninitialized state.
    /// </summary>
    public class ControllerLoginApi : IControllerLoginApi, IDisposable
    {
        private readonly IControllerApi controllerApi;
        private readonly ICertificateProvider certificateProvider;
        private readonly ISecureStorage secureStorage;
        private readonly ITokenProvider tokenProvider;

        /// <summary>
        /// Passed unchanged to RetrieveCaCertificate each time a controller is set up.
        /// </summary>
        private readonly bool requireCaCertificateInSystemStorage;

        /// <summary>
        /// Set by SetNewController before any request and cleared by CleanUp. While it is null,
        /// EnsureOperationValid throws and IsControllerInitialized returns false.
        /// </summary>
        private ControllerUrl? _controllerUrl;
        /// <summary>
        /// Written by InitializeController after a successful lookup and overwritten by LoginAsync
        /// with the provider in the login data. LoginWithOnBoardingOtpAsync and
        /// InitializeOnBoardingOtpSeed read it afterwards.
        /// </summary>
        private IdentityProvider? _identityProvider;

        /// <summary>
        /// Fixed at 2 seconds. The desktop DNS query uses it as its timeout, and the mobile path
        /// uses it as the cancellation delay.
        /// </summary>
        private readonly TimeSpan _dnsResponseTimeout;

        public ControllerLoginApi(IControllerApi controllerApi, ICertificateProvider certificateProvider,
            ISecureStorage secureStorage, ITokenProvider tokenProvider, bool requireCaCertificateInSystemStorage)
        {
            this.controllerApi = controllerApi;
            this.certificateProvider = certificateProvider;
            this.secureStorage = secureStorage;
            this.tokenProvider = tokenProvider;

            this.requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
            _dnsResponseTimeout = TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// Raised before rethrowing on connection, HTTP, parsing and argument failures in the login
        /// steps, and on IO or HTTP failures in GetProviderDetails. It is never raised by
        /// InitializeController, or for rejected credentials, on-boarding errors or cryptographic
        /// errors in LoginControllerAsync.
        /// </summary>
        public event Action? OnCollectiveFailoverTriggered;

        /// <summary>
        /// Clears the claims token, the authorization data and the certificate provider's login
        /// tokens. A failed login and CleanUp both call it, so neither leaves a partial token set
        /// behind.
        /// </summary>
        private void CleanLoginTokens()
        {
            tokenProvider.ClaimsToken = null;
            tokenProvider.AuthorizationData = null;
            certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// With checkAll false, only the controller URL is required. With true, the identity
        /// provider must also be set. Either missing value throws InvalidOperationException with no
        /// message after logging.
        /// </summary>
        private void EnsureOperationValid(bool checkAll = false)
        {
            if (_controllerUrl == null)
            {
                Log.Error("Login called without Controller URL.");
                throw new InvalidOperationException();
            }

            if (!checkAll)
            {
                return;
            }
            if (_identityProvider == null)
            {
                Log.Error("Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Returns true only when the URL and the identity provider are both set and the controller
        /// API reports itself initialized.
        /// </summary>
        public bool IsControllerInitialized()
        {
            return _controllerUrl != null && _identityProvider != null && controllerApi.IsInitialized;
        }

        /// <exception cref="HttpException">If the request to the controller is rejected (4XX or 5XX status code).</exception>
        /// <exception cref="IOException">If I/O error occurs while requesting the certificate.</exception>
        /// <exception cref="ErrorMessageException">If setting up the controller failed.</exception>
        public void InitializeController(ControllerUrl controllerUrl, string? caFingerprint, string? identityProviderName, string? nextCaFingerprint,
            out IdentityProvider identityProvider, out string? newCertificate, out string? newCertificateFingerprint)
        {
            // Stays null unless the pinned-certificate check below succeeds. The value then tells
            // the caller which expected fingerprint (current or next) matched.
            newCertificateFingerprint = null;

            // Stores the URL and initializes the controller API. newCertificate comes back null
            // when no new certificate was retrieved, or when initialization failed and then
            // succeeded by migrating to the next CA.
            SetNewController(controllerUrl, out newCertificate);

            // The fingerprint check only runs for a newly retrieved certificate. A null or empty
            // one skips straight to the identity provider lookup.
            if (!string.IsNullOrEmpty(newCertificate))
            {
                // A new certificate with no expected fingerprint is always rejected rather than
                // accepted unchecked.
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Log.Warn(
                        "No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
                var certificateFingerprint = newCertificate.GetSha256ThumbprintLower();
                // For example, if the controller's thumbprint equals nextCaFingerprint but not
                // caFingerprint, this passes and newCertificateFingerprint becomes
                // nextCaFingerprint.
                if (!CheckFingerprints(certificateFingerprint, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
                {
                    // CheckFingerprints sets its out value to nextCaFingerprint even when it
                    // returns false, so it is reset here.
                    newCertificateFingerprint = null;

                    Log.Warn($"CA fingerprint does not match the one from the URL. " +
                             $"URL: {caFingerprint}, Controller: {certificateFingerprint}\n" +
                             $"Full Certificate: {newCertificate}");

                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                Log.Info("CA fingerprint verified.");
            }

            // Throws ErrorMessageException when the name is unknown or the request is rejected. In
            // that case _identityProvider keeps its previous value, because it is assigned only
            // after this returns.
            identityProvider = FetchIdentityProvider(identityProviderName);
            Log.Info($"Identity Provider {identityProviderName} found.");

            _identityProvider = identityProvider;
        }

        /// <summary>
        /// Compares the controller's thumbprint case-insensitively with the current expected
        /// fingerprint first, then with the next one. Example: controller "ab12" and caFingerprint
        /// "AB12" give true with "AB12" as the match. Controller "ab12", caFingerprint "cd34" and
        /// next "ab12" give true with "ab12". If next is null or empty, the result is false.
        /// </summary>
        private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint,
            string? nextCaFingerprint, out string? matchingFingerprint)
        {
            if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
            {
                matchingFingerprint = caFingerprint;
                return true;
            }

            matchingFingerprint = nextCaFingerprint;

            return !string.IsNullOrEmpty(nextCaFingerprint) &&
                   caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <exception cref="HttpException">If the request to the controller is rejected (4XX or 5XX status code).</exception>
        /// <exception cref="IOException">If I/O error occurs while requesting the certificate.</exception>
        /// <exception cref="ErrorMessageException">If setting up the controller failed, for example because the CA changed on the controller and it's not the expected one.</exception>
        private void SetNewController(ControllerUrl controllerUrl, out string? newCertificate)
        {
            // The URL is set before any request, so later log lines and EnsureOperationValid see it
            // even when setup then fails.
            _controllerUrl = controllerUrl;
            // The URL is set before any request, so later log lines and EnsureOperationValid see
            // it even when setup then fails.
            Log.Debug($"HostInfo '{controllerUrl}'");

            try
            {
                // Either returns a newly retrieved CA certificate or null. On null, Initialize
                // below falls back to the certificate provider's current CaCertificate.
                newCertificate = certificateProvider.RetrieveCaCertificate(controllerUrl, controllerApi, secureStorage, requireCaCertificateInSystemStorage);
                try
                {
                    controllerApi.Initialize(controllerUrl, newCertificate ?? certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException ci)
                {
                    // Cleared so the caller skips the fingerprint check. When migration to the
                    // next CA succeeds, setup continues without a new certificate to verify.
                    newCertificate = null;
                    // Setup recovers only when the error flags an invalid CA and the switch to the
                    // next CA succeeds. Any other certificate error ends setup with
                    // InvalidCertificateError.
                    if (!ci.InvalidCa || !controllerApi.MigrateNextCaCertificate())
                    {
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                    }
                }
            }
            catch (ApiVersionIncompatibleException e)
            {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException ci)
            {
                // Certificate errors from Initialize are handled by the inner catch. This one
                // receives those raised by RetrieveCaCertificate or by the migration call.
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. " +
                    $"Details: {ci.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException e)
            {
                // A 4xx answer is treated as the host not being a controller (NotAController). A
                // 5xx answer maps to InternalError.
                if (e.StatusCode < 500)
                {
                    Log.Error(
                        $"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
                // Passes on the raw IO message rather than a fixed display message.
                throw new IOErrorMessageException(e.Message);
            }
        }

        /// <exception cref="HttpException">If the request to the controller is rejected (4XX or 5XX status code).</exception>
        /// <exception cref="ErrorMessageException">If fetching the identity provider failed (for example not found).</exception>
        private IdentityProvider FetchIdentityProvider(string? identityProviderName)
        {
            try
            {
                // A null result means the controller knows no provider by that name, and it
                // becomes InvalidIdentityProvider.
                ProviderNameObject? providerNameObject = controllerApi.FetchIdentityProviderByName(identityProviderName);
                if (providerNameObject == null)
                {
                    Log.Info($"Identity Provider {identityProviderName} could not be found.");
                    throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                }
                return IdentityProvider.CreateDefaultProviderFromContract(providerNameObject);
            }
            catch (HttpException e)
            {
                // Uses the same 4xx and 5xx split as SetNewController. A 4xx status means
                // NotAController; anything else means InternalError.
                if (e.StatusCode < 500)
                {
                    Log.Error(
                        $"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <exception cref="IOException">If the request to the controller failed (for example any network typeexception).</exception>
        /// <exception cref="ApiVersionIncompatibleException">If the controller sent an unexpected api version.</exception>
        /// <exception cref="HttpSeeOtherException">If a port failover must be triggered during login.</exception>
        /// <exception cref="HttpException">If the request to the controller is rejected (4XX or 5XX status code).</exception>
        /// <exception cref="ErrorMessageException">If login failed (for example invalid credentials / unsupported type etc).</exception>
        public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            // Only the URL is required here, because the identity provider is taken from loginData
            // on the next line.
            EnsureOperationValid();
            _identityProvider = loginData.IdentityProvider;
            Log.Info($"Logging in using '{_identityProvider.Name}'.");
            try
            {
                // Each step runs only if the previous one returned. RetrieveEntitlementToken and
                // UpdateVpnToken both require _identityProvider, which was set just above.
                await LoginControllerAsync(loginData, displayMessages);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();

                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ErrorMessageException)
            {
                // Every handled failure below clears the login tokens. Exception types not caught
                // here, such as HttpSeeOtherException, leave without that cleanup.
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (OnBoardingOtpException)
            {
                // Rethrown unchanged after clearing tokens. It carries the OTP message and
                // username that LoginControllerAsync read from the controller's answer.
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException ci)
            {
                // Reached when LoginControllerAsync could not recover through the next CA, or when
                // a later step raised it. The exception's own message is shown.
                Log.Error(
                    $"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {ci.Message}");
                CleanLoginTokens();
                throw new ErrorMessageException(ci.Message);
            }
        }

        /// <exception cref="IOException">If the request to the controller failed (for example any network typeexception).</exception>
        /// <exception cref="ApiVersionIncompatibleException">If the controller sent an unexpected api version.</exception>
        /// <exception cref="HttpSeeOtherException">If a port failover must be triggered during login.</exception>
        /// <exception cref="HttpException">If the request to the controller is rejected (4XX or 5XX status code).</exception>
        /// <exception cref="ErrorMessageException">If login failed (for example invalid credentials / unsupported type etc).</exception>
        /// <exception cref="OnBoardingOtpException">If the user doesn't provide an OTP during on-boarding.</exception>
        public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
        {
            // Both the URL and the identity provider must already be set, normally by an earlier
            // InitializeController or LoginAsync. This method does not set the provider itself.
            EnsureOperationValid(checkAll: true);
            try
            {
                // Stands in for LoginControllerAsync in the login sequence. OnBoardingOtpSeed is
                // assumed to be set on loginData, and the null-forgiving operator does not check
                // it.
                PostAuthenticationResponse response =
                    await controllerApi.ValidateOnBoardingOtpAsync(_identityProvider!, loginData.OnBoardingOtpSeed!, otp, isCanceled).ConfigureAwait(false);

                // A null response is tolerated here and just adds no password warning.
                AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);

                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // For SAML providers the NoEntitlementException is passed up as is. Other
                // providers get the NoEntitlementToken display message. Unlike LoginAsync,
                // failures in this method do not call CleanLoginTokens.
                if (loginData.IdentityProvider is SamlProvider)
                {
                    throw;
                }
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");

                OnCollectiveFailoverTriggered?.Invoke();

                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException ci)
            {
                Log.Error(
                    $"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {ci.Message}");

                OnCollectiveFailoverTriggered?.Invoke();

                throw new ErrorMessageException(ci.Message);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during on-boarding OTP authentication has failed. Reason: {e.Message}");

                OnCollectiveFailoverTriggered?.Invoke();

                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException)
            {
                OnCollectiveFailoverTriggered?.Invoke();

                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (ArgumentException e)
            {
                // The argument error text is appended after the contact-administrator message, so
                // the user sees both.
                OnCollectiveFailoverTriggered?.Invoke();

                throw new ErrorMessageException(
                    $"{DisplayMessages.PleaseContactYourAdministrator} ({e.Message})"
                );
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");

                OnCollectiveFailoverTriggered?.Invoke();

                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <exception cref="IOErrorMessageException">If the connection to the controller failed.</exception>
        /// <exception cref="ErrorMessageException">If fetching provider details fails.</exception>
        public ProviderNameObject? GetProviderDetails(string? providerName)
        {
            // Does not call EnsureOperationValid. Returns null when no provider has that name.
            try
            {
                Log.Info($"Fetching provider details for '{providerName}'.");
                return controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (CertificateInvalidException ci)
            {
                // Retries once after a successful switch to the next CA. The retry runs inside the
                // catch, so its own exceptions propagate without being translated by the clauses
                // below.
                if (!ci.InvalidCa || !controllerApi.MigrateNextCaCertificate())
                {
                    throw new IOErrorMessageException(ci.Message);
                }
                return controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");

                OnCollectiveFailoverTriggered?.Invoke();

                throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
            }
            catch (HttpException e)
            {
                Log.Error(
                    $"Request to controller '{_controllerUrl}' has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");

                OnCollectiveFailoverTriggered?.Invoke();

                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <exception cref="IOException">If the request to the controller failed (for example any network typeexception).</exception>
        /// <exception cref="ApiVersionIncompatibleException">If the controller sent an unexpected api version.</exception>
        /// <exception cref="HttpSeeOtherException">If a port failover must be triggered during login.</exception>
        /// <exception cref="HttpException">If the request to the controller is rejected (4XX or 5XX status code).</exception>
        /// <exception cref="ErrorMessageException">If login failed (for example invalid credentials / unsupported type etc).</exception>
        /// <exception cref="OnBoardingOtpException">If the user doesn't provide an OTP during on-boarding.</exception>
        private async Task LoginControllerAsync([NotNull] LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            // Clears the certificate provider's login tokens before authenticating, so no tokens
            // from an earlier session remain.
            Log.Info($"Authenticating for the first time. {loginData.IdentityProvider.Name}");
            certificateProvider.CleanLoginTokens();

            try
            {
                PostAuthenticationResponse response =
                    await controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);

                if (response is null)
                {
                    // Thrown inside the try, this is caught by the ArgumentException clause below,
                    // because ArgumentNullException derives from it. That clause raises the
                    // failover event and shows the contact-administrator message with the
                    // parameter name "response".
                    throw new ArgumentNullException(nameof(response));
                }

                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (CertificateInvalidException ci)
            {
                // Same recovery as in SetNewController: an invalid CA with a successful migration
                // retries authentication once. Any other certificate error goes up to LoginAsync.
                if (!ci.InvalidCa || !controllerApi.MigrateNextCaCertificate())
                {
                    throw;
                }

                // The retry sits in the catch block, so failures from it are not mapped by the
                // sibling clauses and reach LoginAsync as raised.
                var response =
                        await controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);

                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (HttpSeeOtherException)
            {
                // Rethrown as is, without raising the failover event, so the caller can perform
                // the port failover.
                throw;
            }
            catch (HttpNotAcceptableException e)
            {
                // Turned into ApiVersionIncompatibleException, which LoginAsync then maps to
                // ApiIncompatibleError after clearing tokens.
                OnCollectiveFailoverTriggered?.Invoke();

                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");

                OnCollectiveFailoverTriggered?.Invoke();

                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpUnauthorizedException)
            {
                // Rejected credentials discard the provider's token and show the caller-supplied
                // AuthenticationFailed text. No failover event is raised for this case.
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                _identityProvider!.DiscardToken(true);
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException e)
            {
                // The error body is parsed as an on-boarding contract. OtpRequired switches to the
                // OTP flow. Any other precondition failure logs the controller's message and shows
                // OnBoardingFailedError.
                var bodyErrorContract = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
                if (bodyErrorContract.OtpRequired)
                {
                    throw new OnBoardingOtpException { OtpMessage = bodyErrorContract.OtpMessage, Username = bodyErrorContract.Username};
                }

                Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. {bodyErrorContract.Message}");
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");

                OnCollectiveFailoverTriggered?.Invoke();

                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch(CryptographicException e)
            {
                // Shows the cryptographic error's own message and raises no failover event.
                throw new ErrorMessageException(e.Message);

            }
            catch (ArgumentException e)
            {
                OnCollectiveFailoverTriggered?.Invoke();

                throw new ErrorMessageException(
                    $"{DisplayMessages.PleaseContactYourAdministrator} ({e.Message})"
                );
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Adds nothing for a null warning. Otherwise one PasswordWarningConsumable is queued with
        /// the message and expiry for the caller to show.
        /// </summary>
        private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, PasswordWarningContract? passwordWarning)
        {
            if (passwordWarning != null)
            {
                loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
            }
        }

        private void RetrieveEntitlementToken(LoginData loginData)
        {
            // Needs the identity provider as well as the URL.
            EnsureOperationValid(true);
            try
            {
                Log.Info($"Getting entitlement tokens for the first time.");

                var authorizationData = controllerApi.UpdateEntitlementTokens();

                // An empty token list counts as failure. The NoEntitlementException thrown below
                // is not caught by this method's clauses and reaches the caller unchanged.
                if (authorizationData.Tokens.Count > 0)
                {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    UpdateLoginData(loginData, authorizationData);
                }
                else
                {
                    Log.Info($"No entitlement token could be retrieved during login.");
                    throw new NoEntitlementException();
                }
            }
            catch (IOException e)
            {
                Log.Error(
                    $"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                    $" Reason: {e.Message}");

                OnCollectiveFailoverTriggered?.Invoke();

                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpLicenseException e)
            {
                // The license limit gets its own display message and keeps the HTTP status code in
                // the exception. Other HTTP rejections fall to the next clause and show the
                // server's message.
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");

                OnCollectiveFailoverTriggered?.Invoke();

                throw new ErrorMessageException(DisplayMessages.LicenseError, e.StatusCode);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");

                OnCollectiveFailoverTriggered?.Invoke();

                throw new ErrorMessageException(e.Message);
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
            catch (InvalidClaimsTokenException e)
            {
                // An invalid claims token maps to InvalidClaimsToken without raising the failover
                // event.
                Log.Warn($"Claims token update failed: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
        {
            // A full-screen message-of-the-day consumable is queued only for a non-empty message,
            // tagged with the controller host from the login data.
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url.Host, authorizationData.MessageOfTheDay));
            }

            // Always overwrites the flag, with null when the controller sends no client settings.
            loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;

        }

        private void UpdateVpnToken()
        {
            // Requires both URL and identity provider, like the entitlement step before it.
            EnsureOperationValid(true);
            try
            {
                Log.Info("Updating vpn certificate.");

                // A false result counts as failure and becomes LoginFailed. That
                // ErrorMessageException is not caught by the clauses below.
                if (controllerApi.UpdateVpnCertificate())
                {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                }
                else
                {
                    Log.Info("Vpn certificate could not be retrieved during login.");
                    throw new ErrorMessageException(DisplayMessages.LoginFailed);
                }
            }
            catch (IOException e)
            {
                Log.Error(
                    $"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                    $" Reason: {e.Message}");

                OnCollectiveFailoverTriggered?.Invoke();

                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");

                OnCollectiveFailoverTriggered?.Invoke();

                throw new ErrorMessageException(e.Message);
            }
        }

        /// <exception cref="IOException">If the request to the controller failed (for example any network typeexception).</exception>
        /// <exception cref="ApiVersionIncompatibleException">If the controller sent an unexpected api version.</exception>
        /// <exception cref="HttpSeeOtherException">If a port failover must be triggered during login.</exception>
        /// <exception cref="HttpException">If the request to the controller is rejected (4XX or 5XX status code).</exception>
        /// <exception cref="NotSupportedException">If login provider not supported</exception>
        public IOtpSeed InitializeOnBoardingOtpSeed()
        {
            // No EnsureOperationValid check is made. The null-forgiving operator assumes an
            // identity provider was already set by InitializeController or LoginAsync.
            return controllerApi.InitializeOnBoardingOtpSeed(_identityProvider!);
        }

        private static bool IsMobile => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

        /// <summary>
        /// Returns true once the A-record query for the controller host completes without throwing,
        /// whatever records it holds. Any exception gives false, including the
        /// NullReferenceException when no controller URL is set.
        /// </summary>
        public async Task<bool> IsDnsResponsive()
        {
            if (IsMobile)
            {
                return await HandleMobileIsDnsResponsive();
            }

            try
            {
                LookupClient lookup = new ();
                var query = new DnsClient.DnsQuestion(_controllerUrl!.Url.Host, DnsClient.QueryType.A, DnsClient.QueryClass.IN);
                // Caching is disabled, so a real query reaches the DNS server instead of being
                // answered from an earlier result.
                IDnsQueryResponse response =await  lookup.QueryAsync(query, new DnsQueryAndServerOptions { UseCache = false, Timeout = _dnsResponseTimeout });
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug($"DNS lookup failed: {ex.Message}");
                return false;
            }

        }

        /// <summary>
        /// Uses the platform resolver instead of the DNS client. It returns false for a missing or
        /// blank host, on any error, and when no addresses come back.
        /// </summary>
        private async Task<bool> HandleMobileIsDnsResponsive()
        {
            var host = _controllerUrl?.Url?.Host;
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }
            try
            {
                // The token cancels the lookup after the same 2-second timeout, and the exception
                // that follows is caught below as false.
                using var cts = new CancellationTokenSource(_dnsResponseTimeout);
                var addresses = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
                return addresses != null && addresses.Length > 0;
            }
            catch (Exception ex)
            {
                Log.Debug($"DNS resolution failed for host '{host}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// After this, IsControllerInitialized returns false and EnsureOperationValid throws until
        /// InitializeController runs again. Tokens are cleared before the controller API's own
        /// cleanup.
        /// </summary>
        public void CleanUp()
        {
            CleanLoginTokens();
            _controllerUrl = null;
            _identityProvider = null;
            controllerApi.CleanUp();
        }

        /// <summary>
        /// Disposal only runs CleanUp, so it clears the same tokens and state.
        /// </summary>
        public void Dispose()
        {
            CleanUp();
        }
    }
}
