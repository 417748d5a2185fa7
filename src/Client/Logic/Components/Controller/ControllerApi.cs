/*
 * Handles all requests to the controller service through its own ControllerCoreApi and stores what
 * comes back: claims tokens and authorization data go to the token provider, and on-boarding
 * cookies and CA certificates go to secure storage. Claims-token and on-boarding OTP
 * authentication both end in HandlePostAuthenticationAsync, which stores the authentication data
 * and passes on-demand claims and script checksums to the device claims handler. Those lists are
 * kept so that later scheduled updates can reuse them. Several calls retry once after switching to
 * the next stored CA certificate when the controller's certificate is rejected as an invalid CA.
 * IO and HTTP failures are logged and turned into ErrorMessageException, a bool/out error pair, or
 * specific on-boarding exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Utility.Json;
using Shared.Client.Tokens;
using Shared.Ssl.Exceptions;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Besides the controller API, this class serves as the remedy handler and the VPN and CA
    /// certificate fetcher; RetrieveVpnCertificate passes this instance to the certificate provider
    /// for that purpose.
    /// </summary>
    public class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly Setup.Setup _setup;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;
        private readonly ControllerCoreApi _coreApi;
        /// <summary>
        /// Holds the lists from the latest RunDeviceClaimsUpdateAsync call, together with the
        /// checksums below. Both stay null until that first call, and
        /// StartScheduledDeviceClaimUpdateAsync sends them again as they are.
        /// </summary>
        private List<OnDemandClaimContract> _onDemandClaims;
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;

        public ControllerApi(
            ISecureStorage secureStorage,
            ISystemInformationProvider systemInformationProvider,
            ICertificateProvider certificateProvider,
            ITokenProvider tokenProvider,
            Setup.Setup setup,
            IDeviceClaimsHandler deviceClaimsHandler,
            OverrideSrcIpProvider overrideSrcIpProvider,
            int connectionTimeout)
        {
            _secureStorage = secureStorage;
            _systemInformationProvider = systemInformationProvider;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _setup = setup;
            _deviceClaimsHandler = deviceClaimsHandler;
            // The core API is created and owned here, so CleanUp and ResetConnection act on this
            // one instance.
            _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
        }

        public bool IsInitialized => _coreApi.IsInitialized;

        /// <summary>
        /// Raised only by UpdateEntitlementTokens when no entitlement tokens come back but
        /// admin-controlled, forced profile settings do.
        /// </summary>
        public event Action<ProfileSettingsContract> OnForceProfileSettings;

        /// <summary>
        /// Releases both the controller connection and the device claims handler state.
        /// </summary>
        public void CleanUp()
        {
            _coreApi.CleanUp();
            _deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection()
        {
            _coreApi.ResetConnection();
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            _coreApi.Initialize(controllerUrl, caCertificate);
        }

        /// <summary>
        /// Unlike Initialize, the CA certificate is not passed in but read from the certificate
        /// provider, so it follows any earlier MigrateNextCaCertificate.
        /// </summary>
        public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
        {
            _coreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public ProviderNameObject FetchIdentityProviderByName(string name)
        {
            return _coreApi.GetIdentityProviderByName(name);
        }

        public ProviderNameObject FetchIdentityProviderById(Guid id)
        {
            return _coreApi.GetIdentityProviderById(id);
        }

        /// <summary>
        /// Shared ending for successful authentication. With a null key, the on-boarding cookie key
        /// is derived from the username in the returned claims token. ValidateOnBoardingOtpAsync
        /// always passes null, and UpdateClaimsTokenAsync passes its provider-based key, which may
        /// itself be null.
        /// </summary>
        private async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(AuthenticationData authenticationData, string onBoardingKey)
        {
            if (onBoardingKey == null)
            {
                var username = authenticationData.ClaimsToken.Info.Username;
                onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, username, _systemInformationProvider.DeviceInfo);
            }

            var result = new PostAuthenticationResponse();

            // The derived key can still be null, and in that case a received cookie is not stored
            // at all.
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                result.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info(
                $"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}],"
                + $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}],"
                + $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]"
            );

            // The new authentication data is stored before the device claims update. The download
            // lambda below captures this response's claims token rather than reading the token
            // provider later.
            _tokenProvider.AuthenticationData = authenticationData;

            await RunDeviceClaimsUpdateAsync(
                authenticationData.OnDemandClaims,
                authenticationData.DeviceScriptChecksums,
                scriptsToDownload => _coreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload)
            );

            return result;
        }

        /// <summary>
        /// Saves the lists before starting the update so a later scheduled update can reuse them.
        /// Callers choose how scripts are fetched through downloadFunction.
        /// </summary>
        public async Task RunDeviceClaimsUpdateAsync(
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction
        )
        {
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;
            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums, downloadFunction);
        }

        public async Task StartScheduledDeviceClaimUpdateAsync()
        {
            Log.Debug("Starting a scheduled device claim update");
            // Uses DownloadScripts, which reads the token provider's claims token when the
            // download actually runs. This differs from the post-authentication path, which uses
            // the token from the response.
            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(_onDemandClaims, _deviceScriptChecksums, DownloadScripts);
        }

        /// <summary>
        /// Looks up any stored on-boarding cookie for this provider, device and CA, requests a
        /// claims token with it and the current claims token, then runs the shared
        /// post-authentication steps.
        /// </summary>
        public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            string caCertificate = _certificateProvider.CaCertificate;
            var onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCertificate, provider, _systemInformationProvider.DeviceInfo);
            string onBoardingCookie = null;

            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");

                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);

                // An empty stored value is turned into null, so the core API sees no cookie at all
                // rather than an empty one.
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            var authenticationData = _coreApi.GetClaimsToken(provider, _systemInformationProvider.DeviceInfo, _tokenProvider.ClaimsToken, onBoardingCookie);
            var result = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);

            // The provider's token is discarded only after the request and post-processing
            // succeed. Any exception thrown above skips this call.
            provider.DiscardToken();

            return result;
        }

        /// <summary>
        /// Requests entitlements using the current claims token and device claims token. Results
        /// are stored only when tokens arrive, and a returned claims token always replaces the
        /// stored one.
        /// </summary>
        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info("Retrieving entitlement tokens.");

            AuthorizationData authorizationData = _coreApi.Authorize(_tokenProvider.ClaimsToken, _deviceClaimsHandler.DeviceClaimsToken);
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");

                var policyNames = new SortedSet<string>();

                foreach (var siteEntitlements in authorizationData.SiteEntitlements)
                {
                    Log.Info(siteEntitlements.ToEntitlementLogString());
                    // The SortedSet removes duplicates across sites and orders the names. For
                    // example, sites with {p2, p1} and {p1} log "Policies: p1, p2".
                    policyNames.UnionWith(siteEntitlements.Entitlements.SelectMany(entitlement => entitlement.PolicyNames).ToHashSet());
                }

                Log.Info("Policies: " + string.Join(", ", policyNames));

                var ringfenceRules = authorizationData.RingfenceRules;
                if (ringfenceRules != null && ringfenceRules.Count > 0)
                {
                    Log.Info($"{ringfenceRules.Count} Ringfence Rules are received.");
                }

                var pac = authorizationData.ProxyAutoConfigUrl;
                if (!string.IsNullOrEmpty(pac))
                {
                    // When ProxyAutoConfigPersist is false, the word "not" is inserted into the
                    // log sentence.
                    var persist = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{pac}' is received." +
                                  $" It will {persist} persist.");
                }

                var trustedNetworkCheckDnsSuffix = authorizationData.TrustedNetworkCheckDnsSuffix;
                if (!string.IsNullOrEmpty(trustedNetworkCheckDnsSuffix))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{trustedNetworkCheckDnsSuffix}' is received.");
                }

                if (authorizationData.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {authorizationData.ClientSettings}");
                }

                if (authorizationData.ProfileSettings != null)
                {
                    Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
                }

                if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
                {
                    Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");
                }

                // Stored only when at least one token was returned. With zero tokens, the previous
                // authorization data remains in the token provider.
                _tokenProvider.AuthorizationData = authorizationData;
            }
            else if (authorizationData.ProfileSettings is { } profileSettings
                && profileSettings is { ControlledByAdmin: true, Force: true })
            {
                // Reached only with zero tokens and profile settings that are both
                // admin-controlled and forced, so listeners can apply them despite the failed
                // authorization.
                Log.Info($"Received profile configuration with authorization failure, usually triggered by a Stop Policy: {authorizationData.ProfileSettings}");
                OnForceProfileSettings?.Invoke(authorizationData.ProfileSettings);
            }

            // This runs whatever the token count was, so a controller-issued claims token is kept
            // even when authorization produced no entitlements.
            if (authorizationData.ClaimsToken != null)
            {
                _tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
            }

            return authorizationData;
        }

        /// <summary>
        /// Returns false without any request when the claims token or its distinguished name is
        /// missing or empty, and in that case also marks the claims token as expired.
        /// </summary>
        public bool UpdateVpnCertificate()
        {
            Log.Info("Retrieving VPN certificate.");

            var distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            if (string.IsNullOrEmpty(distinguishedName))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!RetrieveVpnCertificate())
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        private bool RetrieveVpnCertificate()
        {
            // Safe to dereference here only because UpdateVpnCertificate has already checked the
            // token and distinguished name.
            string distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            // The storage name combines the controller URL and the distinguished name, so each
            // user on each controller has its own stored certificate.
            string certStorageName = ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, distinguishedName);
            return _certificateProvider.RetrieveVpnCertificate(this, _secureStorage, certStorageName);
        }

        /// <summary>
        /// Retries once after a CA migration. The exception filter itself performs the migration,
        /// and if it returns false the original exception propagates unchanged. A failure on the
        /// retry is not caught.
        /// </summary>
        public ClaimsToken RefreshClaimsToken()
        {
            try
            {
                return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
            }
            catch (CertificateInvalidException e) when (e.InvalidCa && MigrateNextCaCertificate())
            {
                return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
            }
        }

        /// <summary>
        /// Reconnects with the next stored CA for the controller host and moves profile
        /// fingerprints and on-boarding cookie storage over to it. The certificate provider's CA is
        /// replaced last, because the fingerprint and prefix steps read it as the old CA; updating
        /// it earlier would make the old and new values equal.
        /// </summary>
        public bool MigrateNextCaCertificate()
        {
            var controllerUrl = _coreApi.ControllerUrl;
            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. Trying the next CA certificate stored in the system.");
            var nextCaCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            if (string.IsNullOrEmpty(nextCaCertificate))
            {
                // With no next CA, no forced update is requested and false is returned, so the
                // callers' exception filters let the original certificate exception propagate.
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            // The core API switches to the next CA before any storage is migrated, even though the
            // certificate provider still holds the old CA at this point.
            _coreApi.Initialize(controllerUrl, nextCaCertificate);

            Log.Info($"Next CA certificate is in use. Migrating storage.");
            MigrateProfilesCaFingerprints(nextCaCertificate);
            string onBoardingCookiePrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            string onBoardingCookiePrefixNext = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, onBoardingCookiePrefix, onBoardingCookiePrefixNext);
            _certificateProvider.CaCertificate = nextCaCertificate;
            // After a successful switch, a VPN certificate update is forced, presumably because
            // the old one was tied to the previous CA.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return true;
        }

        /// <summary>
        /// Returns false when the seed comes back null or an IO or HTTP error occurs, with otpSeed
        /// left null. A password is sent only for a CredentialProvider; other providers send null.
        /// Other exceptions propagate.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");

            otpSeed = null;
            try
            {
                otpSeed = _coreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId, (identityProvider as CredentialProvider)?.Credentials.Password);
                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException ioException)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {ioException.Message}");
            }
            catch (HttpException httpException)
            {
                Log.Error($"Request to controller during OTP initialization has been rejected."
                          + $" Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
            }

            return false;
        }

        /// <summary>
        /// Retries once after a CA migration, as RefreshClaimsToken does. IO errors surface their
        /// own message, while HTTP rejections surface only the generic internal error text.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");

            try
            {
                return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
            }
            catch (CertificateInvalidException e) when (e.InvalidCa && MigrateNextCaCertificate())
            {
                return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
            }
            catch (IOException ioException)
            {
                Log.Error(
                    $"Connection to controller during on-boarding OTP seed initialization has failed."
                    + $" Reason: {ioException.Message}"
                );
                throw new ErrorMessageException(ioException.Message);
            }
            catch (HttpException httpException)
            {
                Log.Error(
                    $"Request to controller during on-boarding OTP initialization has been rejected. "
                    + $"Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Validates an on-boarding OTP and stores the resulting authentication. Returns null when
        /// isCanceled reports true at either checkpoint. HTTP failures are mapped to
        /// on-boarding-specific exceptions.
        /// </summary>
        public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled)
        {
            // Spaces are removed before sending, so "123 456" becomes "123456".
            otp = otp?.Replace(" ", "");
            string caCertificate = _certificateProvider.CaCertificate;
            var username = identityProvider.Username;

            try
            {
                Log.Info("Validating on-boarding OTP pin.");

                // The username is resolved from the seed when none is set or the user is
                // pre-logged-in; otherwise the provider's username is kept.
                username = (identityProvider.Username == null || identityProvider.IsPreloggedIn)
                    ? await GetOnBoardingUsernameAsync(identityProvider, seed)
                    : identityProvider.Username;

                // First cancellation checkpoint, after the username lookup but before anything is
                // stored.
                if (isCanceled())
                {
                    Log.Info("Successfully got a new username for on-boarding OTP but the OTP was canceled by the user, so discarding it.");
                    return null;
                }

                identityProvider.Username = username;

                var authenticationData = _coreApi.GetOnBoardingOtpAuthenticationClaimsToken(identityProvider, username, caCertificate, _systemInformationProvider.DeviceInfo, otp, seed);
                // Passing null makes the cookie key derive from the username in the returned
                // claims token.
                var result = await HandlePostAuthenticationAsync(authenticationData, null);

                // By this point the authentication data and any cookie have already been stored.
                // Returning null only drops the result and skips DiscardToken.
                if (isCanceled())
                {
                    Log.Info("Successfully validated on-boarding OTP but the operation was canceled by the user, so discarding it.");
                    return null;
                }

                identityProvider.DiscardToken();

                return result;
            }
            catch (IOException ioException)
            {
                Log.Error($"Connection to controller during on-boarding OTP validation has failed. Reason: {ioException.Message}");
                throw new ErrorMessageException(ioException.Message);
            }
            catch (HttpException httpException)
            {
                switch (httpException.StatusCode)
                {
                    // A 401 with a body is parsed as an authentication error. The controller's
                    // decision on whether on-boarding is still allowed is recorded on the seed.
                    case 401 when (httpException.Body != null):
                        {
                            var authenticationErrorContract = Serializer.ToObject<AuthenticationErrorContract>(httpException.Body);

                            Log.Info(
                                $"On-Boarding Authentication Failed." +
                                $" Reason: {authenticationErrorContract.Message}" +
                                $" On-Boarding Allowed: {authenticationErrorContract.OnBoarding?.Allowed}");
                            // If the contract has no OnBoarding section, the fallback status check
                            // runs. Inside this 401 branch that check evaluates to false.
                            seed.OnBoardingAllowed = authenticationErrorContract.OnBoarding?.Allowed
                                ?? httpException.StatusCode is >= 200 and < 300;

                            // If the controller reports this exact username as an expired local
                            // user, the username and pre-login state are cleared so the next
                            // attempt must resolve a new one.
                            if (authenticationErrorContract.ExpiredLocalUser == username)
                            {
                                identityProvider.Username = null;
                                identityProvider.IsPreloggedIn = false;
                                Log.Info($"[{Identifier.FirstFourLastFourString(username)}] is cleared because it is expired.");
                            }

                            throw new OnBoardingFailedException(authenticationErrorContract.Message, seed.OnBoardingAllowed);
                        }
                    case 403:
                        Log.Info("Validation of on-boarding OTP has been blocked" +
                                 $" Reason: {httpException.Message}");
                        // The seed's on-boarding username is read before the provider's username
                        // is cleared, falling back to the resolved username, so the exception
                        // still names the blocked user.
                        var onBoardingUsername = seed.OnBoardingUsername ?? username;
                        identityProvider.Username = null;
                        identityProvider.IsPreloggedIn = false;
                        throw new BlockedOnBoardingException(httpException.Message, onBoardingUsername);
                    default:
                        Log.Error($"Request to controller during on-boarding OTP validation has been rejected." +
                                  $" Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
                        throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }
            catch (InvalidClaimsTokenException cte)
            {
                Log.Warn($"Claims token update failed: {cte.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// This method is not async: it returns a completed task, and its exceptions are thrown
        /// directly from the call rather than placed in the returned task.
        /// </summary>
        public Task ValidateOtpAsync(
            IdentityProvider identityProvider,
            OtpRequestInformation info,
            Func<bool> isCanceled
        )
        {
            Log.Info($"Sending OTP pin to controller. {info}");

            // Fails fast with a connection error when the core API has not been initialized.
            if (!_coreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // When SendPassword is set, a CredentialProvider's password is sent as the OTP; any
            // other provider sends the literal "push".
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credentialProvider)
                {
                    info.Otp = credentialProvider.Credentials.Password;
                }
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                ClaimsToken claimsToken = _coreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);

                // If the user canceled while waiting, the new token is dropped and the stored
                // claims token stays as it was.
                if (isCanceled())
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}" +
                             " but the OTP was canceled by user, so discarding it.");
                    return Task.CompletedTask;
                }

                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return Task.CompletedTask;
                }

                // A null token counts as an internal error. This exception is thrown inside the
                // try block but is not caught by the handlers below.
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException ioException)
            {
                Log.Error($"Connection to controller during OTP authentication has failed. Reason: {ioException.Message}");
                throw new ErrorMessageException(ioException.Message);
            }
            catch (HttpException httpException)
            {
                // Only a 401 with a non-empty body yields a controller-supplied message; every
                // other case leaves errorMessage null.
                string errorMessage = null;
                if (httpException.StatusCode == 401)
                {
                    var restErrorContract = string.IsNullOrEmpty(httpException.Body)
                        ? null
                        : Serializer.ToObject<RestErrorContract>(httpException.Body);
                    errorMessage = restErrorContract?.Message;
                }

                // When a RADIUS state is present, a 401 or 500 is rethrown as
                // RadiusReinitializeException without logging, so the caller can restart the
                // exchange.
                if (info.State != null
                    && httpException.StatusCode is 401 or 500)
                {
                    throw new RadiusReinitializeException(httpException, errorMessage);
                }

                const string otpValidateErrorMessage = "Request to controller during OTP authentication has been rejected. Reason:";
                Log.Error($"{otpValidateErrorMessage} (HTTP {httpException.StatusCode}) {httpException.Message}");

                var invalidInput = HttpResponseCode.IsHttpErrorInvalidInput(httpException.StatusCode);

                // The user-facing text depends on whether the OTP was push, FIDO2 or typed, and on
                // whether the status code counts as invalid input. The controller message is
                // attached as a second detail.
                var otpTypeErrorMessage = ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, invalidInput);

                throw new ErrorMessageException(otpTypeErrorMessage, errorMessage);
            }
            catch (InvalidClaimsTokenException cte)
            {
                Log.Warn($"Claims token update failed: {cte.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Reports failure through the bool and errorMessage instead of throwing for the handled
        /// exception types. errorMessage stays null on success.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;

            if (!_coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                ClaimsToken claimsToken = _coreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);

                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with Password for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return true;
                }

                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException httpException)
            {
                Log.Error(
                    $"Request to controller during Password authentication has been rejected. "
                    + $"Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
                var errorMessageString = DisplayMessages.InternalError;

                // For invalid-input rejections, the message matches the credential that was sent:
                // a non-empty SAML token is checked first, then signed certificate data, and
                // otherwise a password is assumed. Other status codes keep the generic internal
                // error.
                if (HttpResponseCode.IsHttpErrorInvalidInput(httpException.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        errorMessageString = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        errorMessageString = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        errorMessageString = DisplayMessages.InvalidPassword;
                    }
                }

                errorMessage = new ErrorMessage(errorMessageString);
            }
            catch (IOException ioException)
            {
                Log.Error($"Connection to controller during Password authentication has failed. Reason: {ioException.Message}");
                errorMessage = new ErrorMessage(ioException.Message);
            }
            catch (InvalidClaimsTokenException cte)
            {
                Log.Warn($"Claims token update failed: {cte.Message}");
                errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
            }

            return false;
        }

        /// <summary>
        /// The zip file at zipPath is deleted whether the upload succeeds or throws.
        /// </summary>
        public void UploadLogs(string id, string hostname, string zipPath)
        {
            try
            {
                _coreApi.UploadLogs(_tokenProvider.ClaimsToken, zipPath, id, hostname);
            }
            finally
            {
                File.Delete(zipPath);
            }
        }

        /// <summary>
        /// Contains no await, so it completes synchronously. Push seeds take the username from the
        /// provider or look it up depending on InitType. FIDO2 and unknown InitType values raise an
        /// internal error. All other seeds use the provider's current username.
        /// </summary>
        private async Task<string> GetOnBoardingUsernameAsync(IdentityProvider identityProvider, IOtpSeed seed)
        {
            string username;
            switch (seed)
            {
                case PushOtp push:
                    switch (push.InitType)
                    {
                        case OnBoardingInitType.InUsername:
                            username = identityProvider.Username;
                            Log.Info($"Using username received on-boarding push notification init, {Identifier.FirstFourLastFourString(username)}.");
                            break;
                        case OnBoardingInitType.LookupUsername:
                            username = _coreApi.LookupOnBoardingUsername(identityProvider, seed);
                            Log.Info($"Using username discovered on-boarding push notification, {Identifier.FirstFourLastFourString(username)}.");
                            break;
                        default:
                            Log.Warn($"Unexpected OnBoardingInitType: {push.InitType}.");
                            throw new ErrorMessageException("Internal error.");
                    }
                    break;
                case FIDO2Otp:
                    Log.Warn("GetOnBoardingUsernameAsync was called for FIDO2.");
                    throw new ErrorMessageException("Internal error.");
                // Gives the same result as the default case and differs only in the log line.
                case SecretOtp { RequiresUsername: true }:
                    username = identityProvider.Username;
                    Log.Info($"Username required by TOTP. {Identifier.FirstFourLastFourString(username)}");
                    break;
                default:
                    username = identityProvider.Username;
                    Log.Info($"Using prelogin name. {Identifier.FirstFourLastFourString(username)}.");
                    break;
            }

            return username;
        }

        /// <summary>
        /// Fingerprints are lowercase SHA-256 thumbprints. The migration is skipped when either
        /// certificate is null, including when no current CA is set.
        /// </summary>
        private void MigrateProfilesCaFingerprints(string nextCaCertificate)
        {
            var nextCaFingerprint = nextCaCertificate?.GetSha256ThumbprintLower();
            var currentCaFingerprint = _certificateProvider.CaCertificate?.GetSha256ThumbprintLower();
            if (nextCaFingerprint == null || currentCaFingerprint == null)
            {
                return;
            }

            _setup.MigrateProfilesCaFingerprints(currentCaFingerprint, nextCaFingerprint);
        }

        /// <summary>
        /// Called back by the certificate provider during RetrieveVpnCertificate; the controller
        /// signs the key using the current claims token.
        /// </summary>
        public string SignVpnCertificate(string rsaPublicKey)
        {
            return _coreApi.SignVpnCertificate(_tokenProvider.ClaimsToken, rsaPublicKey);
        }

        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            return _coreApi.GetCaCertificate(controllerUrl);
        }

        /// <summary>
        /// The next CA is requested with the current claims token, unlike GetCaCertificate, which
        /// needs only the controller URL.
        /// </summary>
        public string GetNextCaCertificate()
        {
            return _coreApi.GetNextCaCertificate(_tokenProvider.ClaimsToken);
        }

        public void Logout()
        {
            _coreApi.Logout(_tokenProvider.ClaimsToken);
        }

        /// <summary>
        /// True while the last device claims update produced a device claims token.
        /// </summary>
        public bool HeartbeatIsAlive() => _deviceClaimsHandler.DeviceClaimsToken != null;

        /// <summary>
        /// Reads the claims token at download time, so a scheduled update uses whatever token is
        /// current then.
        /// </summary>
        private List<DeviceScriptFileContract> DownloadScripts(IEnumerable<string> scriptsToDownload) => _coreApi.DownloadScripts(_tokenProvider.ClaimsToken, scriptsToDownload);
    }
}
