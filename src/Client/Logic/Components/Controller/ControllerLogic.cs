/*
 * Runs the client's session with a controller as a polled state machine. ProcessAsync is called
 * again and again with the current time and, when its retry timer allows, runs one step that
 * InternalProcessAsync picks from a priority chain. The private _tokenUpdateStatus field carries
 * progress between calls: initialization, then a claims-token update (done directly or through a
 * UI renewal or MFA consumable handed to UserActionLifeCycleLogic), then an entitlement-token
 * update, then back to NoUpdate. PlanTokenRenewal starts the cycle again as tokens near expiry.
 * VPN certificate, next CA certificate and periodic device-claims work run only when no earlier
 * branch applies, and most failures are logged by ProcessAsync.
 */
namespace Shared.Client.Logic.Components.Controller;

using System;
using System.Threading.Tasks;

using Shared.Base.Constants;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Settings;
using Shared.Client.Logic.Single;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

public class ControllerLogic
{
    public event LogoutDelegate? OnLogout;
    public event RefreshSelectedProfileDelegate? OnRefreshSelectedProfile;
    public event System.Action? OnCollectiveFailoverTriggered;

    private readonly Types.ControllerUrl _controllerUrl;
    private readonly IdentityProvider? _identityProvider;
    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    /// <summary>
    /// Gates every ProcessAsync call. It is restarted before each attempt and reset only after a
    /// success.
    /// </summary>
    private readonly RetryTimer _controllerRetryTimer;
    private readonly RetryTimer _updateDeviceClaimsRetryTimer;
    private readonly ControllerApi _controllerApi;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private const int RenewBeforeExpirySeconds = 60;
    /// <summary>
    /// Carries the token workflow across calls. See TokenUpdateStatus for the order in which the
    /// branches move it.
    /// </summary>
    private TokenUpdateStatus _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
    /// <summary>
    /// Starts true, so the next CA certificate is checked once the first claims token exists.
    /// </summary>
    private bool _checkNextCaCertificate = true;
    private ProviderHandler? _providerHandler;

    public ControllerLogic(Types.ControllerUrl controllerUrl, IdentityProvider? identityProvider, ControllerApi controllerApi,
        UserActionLifeCycleLogic userActionLifeCycleLogic,
        ITokenProvider tokenProvider, ICertificateProvider certificateProvider, ISiteStatusProvider siteStatusProvider, int updateDeviceClaimsFrequencySeconds)
    {
        _controllerUrl = controllerUrl;
        _identityProvider = identityProvider;
        _controllerApi = controllerApi;
        _siteStatusProvider = siteStatusProvider;
        _userActionLifeCycleLogic = userActionLifeCycleLogic;
        _tokenProvider = tokenProvider;
        // Both validities start as Valid, so the first PlanTokenRenewal decides from expiry times
        // alone and ShouldUpdateEntitlementToken is not blocked.
        _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
        // Starts Inactive. ProcessAsync switches it to Normal before each attempt, with 1 and 60
        // seconds passed as the minimum and maximum time.
        _controllerRetryTimer = new RetryTimerIncreasing(minTimeSec: 1, maxTimeSec: 60, behavior: RetryTimer.Behavior.Inactive);
        // Paces ShouldUpdateDeviceClaims. Both the entitlement branch and the device-claims branch
        // reset it after a device-claims update.
        _updateDeviceClaimsRetryTimer = new RetryTimer(timeoutSec: updateDeviceClaimsFrequencySeconds, behavior: RetryTimer.Behavior.Normal);
        _certificateProvider = certificateProvider;
    }

    public void Dispose()
    {
        // Logout runs on a worker task and is waited on for at most 3 seconds, so an unresponsive
        // controller cannot hold up disposal. If the wait expires, the task keeps running while
        // CleanUp proceeds. Exceptions are caught inside the task, so Wait does not throw them.
        Task.Run(() =>
            {
                try
                {
                    Log.Info("Logging out from controller.");
                    _controllerApi.Logout();
                    Log.Debug("Logout successful.");
                }
                catch (Exception exception)
                {
                    Log.Info($"Logout failed. Reason: {exception.Message}");
                }
            })
            .Wait(TimeSpan.FromSeconds(3));

        Log.Debug("Cleaning up controller API.");
        _controllerApi.CleanUp();
    }

    public void ResetRetryTimer()
    {
        Log.Info("Network should be back up. Let's reset the controller retry timer.");
        // This is the same Reset that ProcessAsync calls after a successful iteration, so it drops
        // the wait that failed attempts left running.
        _controllerRetryTimer.Reset();
    }

    /// <summary>
    /// Execute one iteration of controller lifecycle: connect, update claims, certificate, etc.
    /// </summary>
    public async Task ProcessAsync(Time currentTime)
    {
        if (!_controllerRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        try
        {
            // Any exception below skips the Reset, leaving the restarted timer to delay the next
            // attempt. ApiVersionIncompatibleException and exception types not listed here still
            // propagate to the caller.
            _controllerRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
            await InternalProcessAsync(currentTime);
            _controllerRetryTimer.Reset();
        }
        catch (CertificateInvalidException exception) when (exception.InvalidCa)
        {
            // Repeated CA failures toggle the flag: NoUpdate becomes NextCaCert, and a failure
            // while NextCaCert is set turns it back to NoUpdate.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {exception.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            }
            else
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {exception.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
            }
        }
        catch (HttpNotAcceptableException exception)
        {
            // This is the one case rethrown instead of logged: an HTTP 406 reply is wrapped as an
            // API version mismatch for the caller.
            throw new ApiVersionIncompatibleException(exception.Message, exception);
        }
        catch (ErrorMessageException exception)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {exception.Message}");
        }
        catch (HttpInternalServerError exception)
        {
            // Sits before the general HttpException handler so a server error gets its own
            // message.
            Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {exception.Message}");
        }
        // catch expected http exception and log the message
        catch (HttpException exception)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {exception.Message}");
        }
        catch (System.IO.IOException exception)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {exception.Message}");
        }
        catch (FormatException exception)
        {
            Log.Error($"JSON parsing error. {exception}");
        }
    }

    private void InitializeProviderHandler()
    {
        // Created once, on the first initialization, and reused by later calls.
        _providerHandler ??= _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider, false);
    }

    private async Task InternalProcessAsync(Time currentTime)
    {
        // Runs before the chain so that an expiring token can redirect this same call. After that,
        // at most one branch runs per call.
        PlanTokenRenewal();
        if (ShouldInitialize())
        {
            InitializeProviderHandler();
            try
            {
                _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
                var onBoardingInit = _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider!);
                // A "NoSeed" reply clears the seed instead of keeping the NoSeed object, but
                // InputType is still used as the focus hint.
                _userActionLifeCycleLogic.OtpSeed = onBoardingInit is not NoSeed ? onBoardingInit : null;
                _userActionLifeCycleLogic.Focus = onBoardingInit.InputType;
                _providerHandler!.ClearOtpProcessorCache();
                UpdateOrRenewClaimsToken();
                // The next call fetches the first claims token through the UpdateClaimsToken
                // branch.
                _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
            }
            catch (Exception)
            {
                // Drops any seed stored above, so a failed initialization leaves no seed behind.
                // ProcessAsync then handles the rethrown exception.
                _userActionLifeCycleLogic.OtpSeed = null;
                throw;
            }
        }
        else if (ShouldRefreshClaimsToken())
        {
            // A null list gives false under the lifted comparison, just like an empty one.
            var hasRenewalRequests = _userActionLifeCycleLogic.TokenRenewalRequests?.Count > 0;
            if (hasRenewalRequests)
            {
                // The UniqueLogin lock is held while renewal is planned and reported. The finally
                // block releases it even when either step throws.
                await UniqueLogin.AcquireLockAsync();
                try
                {
                    UpdateOrRenewClaimsToken();
                    // Reports that renewal was scheduled. The token itself is fetched by later
                    // branches.
                    _userActionLifeCycleLogic.TokenRenewalResult(true);
                }
                catch
                {
                    _userActionLifeCycleLogic.TokenRenewalResult(false);
                    throw;
                }
                finally
                {
                    UniqueLogin.ReleaseLock();
                }
            }
            else
            {
                UniqueLogin.ResetLoginTokenTimeoutCounter();
                UpdateOrRenewClaimsToken();
            }

        }
        else if (ShouldUpdateClaimsToken())
        {
            Log.Debug($"Updating or renewing claims token at '{_controllerUrl}'.");
            // Set before the request, so ShouldUpdateVpnCertificate stays false while the update
            // is in flight. On success, HandleNewClaimsToken moves the status on to
            // UpdateEntitlement.
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
            _userActionLifeCycleLogic.ResetOtpCalled();
            try
            {
                await UpdateClaimsTokenAsync();
            }
            catch (InvalidClaimsTokenException)
            {
                // The stored token is cleared before the single retry. A second failure propagates
                // to ProcessAsync.
                Log.Debug($"Claims token '{_controllerUrl}' is invalid. Will force an update.");
                _tokenProvider.ClaimsToken = null;
                await UpdateClaimsTokenAsync();
            }
            
        }
        else if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
        {
            await InitiateTokenRenewalAsync();
        }
        else if (ShouldUpdateEntitlementToken())
        {
            // A fallback session of a profile group goes back to the preferred profile instead.
            if (OnRefreshSelectedProfile?.Invoke() == true)
            {
                // The status stays UpdateEntitlement, so the entitlement update is considered
                // again on a later call.
                return;
            }

            Log.Debug($"Claims token at '{_controllerUrl}' is valid. Updating entitlement token.");
            try
            {
                if (SystemSettings.DeviceFingerprintEnabled)
                {
                    await _controllerApi.StartScheduledDeviceClaimUpdateAsync();
                }
                // The handlers below clear the claims token but keep the status. If
                // ClaimsTokenValidity is still Valid, a later call skips the entitlement request
                // but still resets the device-claims timer and returns to NoUpdate.
                if (_tokenProvider.ClaimsToken != null)
                {
                    _controllerApi.UpdateEntitlementTokens();
                }
                ResetDeviceClaimUpdateTimer();
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
            }
            catch (CryptographicCachedPinException)
            {
                _tokenProvider.ClaimsToken = null;
                throw;
            }
            catch (Ssl.Exceptions.CertificateInvalidException exception) when (exception.InvalidCa)
            {
                _tokenProvider.ClaimsToken = null;
                throw;
            }
            catch (HttpPreconditionFailedException exception) when (exception.Is2FaRequiredInMetadata)
            {
                // Unlike the two handlers above, this one does not rethrow, so ProcessAsync treats
                // the call as a success and resets its retry timer.
                _tokenProvider.ClaimsToken = null;
                _checkNextCaCertificate = true;
                if (exception.Contract is OnBoardingRestErrorContract contract)
                {
                    await HandleLoginMfaAsync(contract);
                }
                else
                {
                    Log.Error($"Failed to parse 2FA request at '{_controllerUrl}'.");
                    _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;
                    // Reports neither success nor failure to pending renewal requests, the same as
                    // HandleLoginMfaAsync.
                    _userActionLifeCycleLogic.TokenRenewalResult(null);
                }
            }
        }
        else if (ShouldUpdateVpnCertificate())
        {
            Log.Debug("Update certificate...");
            _controllerApi.UpdateVpnCertificate();
            // Clears a forced VpnCert flag, so the certificate is not fetched again until it is
            // missing or forced once more.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
        }
        else if (ShouldCheckNextCaCertificate())
        {
            Log.Debug("Checking next controller CA certificate ...");
            _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
            // Cleared after one check. HandleNewClaimsToken and the 2FA handler set it again, so
            // the check repeats once per new claims token.
            _checkNextCaCertificate = false;
        }
        else if (ShouldUpdateDeviceClaims(currentTime))
        {
            // Unlike the other branches, this one does not require an initialized API.
            await _controllerApi.StartScheduledDeviceClaimUpdateAsync();
            // when device status is RETIRED the controller will not renew the device certificate and isAlive will son become "false"
            Log.Debug($"Device heartbeat is alive: {_controllerApi.HeartbeatIsAlive()}");
            ResetDeviceClaimUpdateTimer();
        }
    }

    /// <summary>
    /// Tokens near their expiry, or marked for renewal (by a gateway, a device claims or address
    /// change), are renewed while no other update runs; a new claims token brings new entitlement
    /// tokens with it.
    /// </summary>
    private void PlanTokenRenewal()
    {
        if (_tokenUpdateStatus != TokenUpdateStatus.NoUpdate || _tokenProvider.ClaimsToken == null)
        {
            return;
        }

        // Worked example with RenewBeforeExpirySeconds at 60: a claims token expiring 45 seconds
        // from now falls before renewBefore and is refreshed, while one expiring in 90 seconds is
        // left alone.
        var renewBefore = DateTime.UtcNow.AddSeconds(RenewBeforeExpirySeconds);
        // Claims expiry is checked first. When both kinds of token are expiring, the claims
        // refresh wins, and the entitlement update follows after the new claims token arrives.
        if (_tokenProvider.ClaimsTokenValidity != TokenValidity.Valid ||
            _tokenProvider.ClaimsToken.Info.ExpirationTime < renewBefore)
        {
            _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
        }
        else if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid ||
                 _tokenProvider.AuthorizationData?.Tokens.Any(token => token.TokenInfo.ExpirationTime < renewBefore) == true)
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }
    }

    private async Task UpdateClaimsTokenAsync() =>
        HandleNewClaimsToken(await _controllerApi.UpdateClaimsTokenAsync(_identityProvider!));

    private void UpdateOrRenewClaimsToken()
    {
        // Providers that need UI interaction go through the consumable path in
        // InitiateTokenRenewalAsync. The others fetch the token directly in the next call.
        _tokenUpdateStatus = _identityProvider!.RequireUiAction ? TokenUpdateStatus.StartTokenRenewal : TokenUpdateStatus.UpdateClaimsToken;
    }

    private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
    {
        Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");
        _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;
        _userActionLifeCycleLogic.TokenRenewalResult(null);
        // Hands the OTP prompt to the user-action logic with four callbacks. A new token continues
        // through HandleNewClaimsToken, expiry returns to UpdateClaimsToken, and the last two
        // raise OnLogout with an internal error and OnCollectiveFailoverTriggered.
        await _userActionLifeCycleLogic.ConsumeAsync(new Controller.Types.RenewalMfaConsumable(onBoardingRestErrorContract.OtpMessage,
            HandleNewClaimsToken,
            HandleAuthenticationForMfaExpired,
            () =>
            {
                OnLogout?.Invoke(false, new Ui.Types.ErrorMessage(DisplayMessages.InternalError, default));
            },
            () =>
            {
                OnCollectiveFailoverTriggered?.Invoke();
            }));
    }
    private void HandleAuthenticationForMfaExpired()
    {
        // Makes the next call request a fresh claims token, ending the WaitingForMfa state.
        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
    }

    private void HandleNewClaimsToken(PostAuthenticationResponse authResponse)
    {
        if (authResponse.PasswordWarning == null)
        {
            // Without a warning, any pending password-expiration prompts are withdrawn.
            _userActionLifeCycleLogic.RemoveRequests(typeof(Ui.ProviderActions.PasswordExpirationAction));
        }
        else
        {
            // Blocks until the warning consumable completes, because this handler is synchronous
            // and also serves as the MFA success callback.
            _userActionLifeCycleLogic.ConsumeAsync(new Controller.Types.PasswordWarningConsumable(
                authResponse.PasswordWarning.Message,
                authResponse.PasswordWarning.Expires
            )).GetAwaiter().GetResult();
        }
        _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        // Each new claims token leads to an entitlement update and a fresh next-CA check.
        _checkNextCaCertificate = true;
    }

    private bool ShouldInitialize()
    {
        // Needs a URL and a CA certificate. A failed CA certificate retrieval keeps the client in
        // this uninitialized state.
        return !_controllerApi.IsInitialized && _controllerUrl != null && _certificateProvider.CaCertificate != null;
    }
    private bool ShouldRefreshClaimsToken()
    {
        if (!_controllerApi.IsInitialized || _identityProvider == null)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
    }

    private bool ShouldUpdateClaimsToken()
    {
        if (!_controllerApi.IsInitialized || _identityProvider == null)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
    }

    private bool ShouldUpdateEntitlementToken()
    {
        // Requires a Valid claims token, so an expired or invalid one holds the entitlement update
        // until claims are renewed.
        if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
    }

    private bool TokenRenewalOngoingOrWaitingForMfa() => _tokenUpdateStatus is TokenUpdateStatus.TokenRenewalOngoing or TokenUpdateStatus.WaitingForMfa;
    private bool ShouldUpdateVpnCertificate()
    {
        // Runs when the VPN certificate is missing or forced, but only with a non-expired claims
        // token and no claims renewal or MFA in progress.
        return _controllerApi.IsInitialized &&
               (_certificateProvider.VpnCertificate == null ||
                   _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert) &&
               (_tokenProvider.ClaimsToken != null && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired) && !TokenRenewalOngoingOrWaitingForMfa();
    }
    private bool ShouldCheckNextCaCertificate()
    {
        if (!_controllerApi.IsInitialized ||
            _tokenProvider.ClaimsToken == null)
        {
            return false;
        }

        return _checkNextCaCertificate;
    }

    private bool ShouldUpdateDeviceClaims(Time time)
    {
        // Suspension of the site or an expired claims token pauses the periodic device-claims
        // update even after the timer runs out.
        return !_siteStatusProvider.Suspended && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired && _updateDeviceClaimsRetryTimer.HasTimedOut(time);
    }

    public void ResetDeviceClaimUpdateTimer()
    {
        _updateDeviceClaimsRetryTimer.Reset();
    }

    private async Task InitiateTokenRenewalAsync()
    {
        _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
        // The consumable's callback sets UpdateClaimsToken. Until then, TokenRenewalOngoing keeps
        // the claims and renewal branches idle.
        await _userActionLifeCycleLogic.ConsumeAsync(new Controller.Types.TokenRenewalConsumable(() => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
    }

    /// <summary>
    /// Typical flow: NoUpdate leads to RefreshClaimsToken or UpdateEntitlement. RefreshClaimsToken
    /// leads to StartTokenRenewal or UpdateClaimsToken, and those lead through TokenRenewalOngoing
    /// to UpdateEntitlement, or to WaitingForMfa when 2FA is required. UpdateEntitlement returns to
    /// NoUpdate.
    /// </summary>
    private enum TokenUpdateStatus
    {
        NoUpdate = 0,
        UpdateEntitlement = 1,
        UpdateClaimsToken = 2,
        StartTokenRenewal = 3,
        TokenRenewalOngoing = 4,
        RefreshClaimsToken = 5,
        WaitingForMfa = 6
    }
}
