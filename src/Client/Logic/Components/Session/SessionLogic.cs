/*
 * Runs one profile's VPN session as a small state machine (idle, logging in, logged in,
 * disconnecting) that a caller advances by calling ProcessAsync repeatedly. Each cycle first
 * applies any state queued by Logout, then lets the current state run, and the states call back
 * into ProcessLoggingInAsync, ProcessSubLogicAsync or ProcessDisconnectingAsync. PrepareStateAsync
 * and DiscardState create and release the per-state helpers: login logic, site status, device
 * network, VPN driver, user actions, sites, client apps and controller logic. Events from the
 * token provider, session details, controller APIs, version updates and device claims are wired in
 * the constructor and unwired in Dispose. These events turn into consumables, profile settings,
 * failover or a queued logout. A shared LoginData object carries the controller URL, identity
 * provider and pending consumables across states.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Resources;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// One instance serves one profile and is only built through CreateAsync; it is both the
    /// callback target for its session states and the session API used by the rest of the client.
    /// </summary>
    public class SessionLogic : IStateLogic, ISessionLogic
    {
        /// <summary>
        /// Result of GetConnectedSites, computed by SitesLogic: no sites, some sites, or every site
        /// connected.
        /// </summary>
        public enum ConnectedSitesStatus
        {
            None,
            Partially,
            All
        }

        /// <summary>
        /// Backing field for ClientSettings; it is read directly where publishing the UI state
        /// again is not wanted.
        /// </summary>
        private ControllerDefinedClientSettings _clientSettings;
        private string _helpUrl;

        /// <summary>
        /// Guards _lastNetworkActivity, which is written by VPN driver idle reports and read by
        /// EvaluateIdleTimeoutAsync. DateTimeOffset is a multi-field struct, so unguarded reads
        /// could see a half-written value.
        /// </summary>
        private readonly object _networkActivityLock = new object();
        /// <summary>
        /// Estimated time of the last traffic to the collective. HandleNetworkIdleStatus moves it,
        /// and entering LoggedIn resets it to now.
        /// </summary>
        private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;

        private readonly StatusProvider _statusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly DeviceClaimsHandler _deviceClaimsHandler;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly ConnectedLogicFactory _connectedLogicFactory;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly IPlatformTools _platformTools;
        private readonly ClientType _clientType;
        private readonly ControllerLoginApi _controllerLoginApi;
        private readonly ControllerApi _controllerApi;
        /// <summary>
        /// Shared with the login, site-status, user-action and controller factories, so changes to
        /// its consumable queue or ForceKeepMeSignedIn are seen by later states.
        /// </summary>
        private readonly LoginData _loginData;

        /// <summary>
        /// These helpers are created in PrepareStateAsync for LoggedIn and released in
        /// DiscardState, so each is null outside the span of time it is needed.
        /// </summary>
        private VpnDriverLogic _vpnDriverLogic;
        private ControllerLogic _controllerLogic;
        private LoginLogic _loginLogic;
        private UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private SitesLogic _sitesLogic;
        private SiteStatusProvider _siteStatusProvider;
        private IDeviceNetworkLogic _deviceNetworkLogic;
        private ClientAppLogic _clientAppLogic;

        /// <summary>
        /// Error shown by the next login pass; ProcessLoggingInAsync clears it after handing it
        /// over once.
        /// </summary>
        private ErrorMessage _logoutErrorMessage;
        /// <summary>
        /// Set by Logout and read both when disconnecting (to wipe stored login data) and by the
        /// next login pass.
        /// </summary>
        private bool _removeCredentialsOnLogout;

        /// <summary>
        /// Set at the start of Dispose so an entitlement update that arrives during disposal does
        /// not start a client auto-update.
        /// </summary>
        private bool _disposing;

        private SessionLogicState _internalState; // The actual underlying state
        /// <summary>
        /// Logout only writes this field; UpdateToQueuedStateAsync applies and clears it at the
        /// start of the next ProcessAsync, so the last Logout call before that cycle wins.
        /// </summary>
        private SessionLogicState _queuedState; // Use the single threaded Process() method to make it threadsafe

        /// <summary>
        /// Delegated to the current state object, so it changes whenever _internalState is
        /// replaced.
        /// </summary>
        public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;

        public IActionCenter ActionCenter { get; }

        public SessionDetailsHandler SessionDetailsHandler { get; }

        /// <summary>
        /// False whenever no site status provider exists, for example while still logging in or
        /// after disconnect.
        /// </summary>
        public bool IsSuspended => _siteStatusProvider?.Suspended ?? false;

        public Profile Profile { get; }

        /// <summary>
        /// Set to the current UTC time when the controller is found unreachable or a collective
        /// failover proceeds.
        /// </summary>
        public DateTimeOffset UnavailableAt { get; set; }
        public Guid? RetryGuid { get; set; }

        /// <summary>
        /// Every assignment republishes the whole client state through the status provider, even if
        /// the value is unchanged.
        /// </summary>
        public ControllerDefinedClientSettings ClientSettings
        {
            get => _clientSettings;
            private set
            {
                Log.Debug("New client settings from controller.");
                _clientSettings = value;
                _statusProvider.SendCurrentState();
            }
        }

        /// <summary>
        /// Like ClientSettings, each assignment triggers SendCurrentState.
        /// </summary>
        public string HelpUrl
        {
            get => _helpUrl;
            private set
            {
                _helpUrl = value;
                _statusProvider.SendCurrentState();
            }
        }

        /// <summary>
        /// A new identifier is built on each read from the CA certificate's lowercase SHA-256
        /// thumbprint and the controller host. Profile settings are tagged with it so the status
        /// provider knows which collective supplied them.
        /// </summary>
        private ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier =>
            new ConfiguringCollectiveIdentifier(_certificateProvider.CaCertificate.GetSha256ThumbprintLower(),
                _loginData.ControllerUrl.Url.Host);

        /// <summary>
        /// Reading this needs both the VPN driver and sites logic to exist, which only holds after
        /// the LoggedIn state has been prepared.
        /// </summary>
        public LogicStatus Status
        {
            get
            {
                // Session considered Connecting or Connected when SitesLogic or VpnDriverLogic is working
                if (_vpnDriverLogic.Status == LogicStatus.Working)
                    return LogicStatus.Working;

                // Any sites status other than Idle, such as connecting or connected, reports the
                // session as Working.
                return _sitesLogic.Status == LogicStatus.Idle ? LogicStatus.Idle : LogicStatus.Working;
            }
        }

        /// <summary>
        /// The constructor leaves the session in IdleState; this factory then awaits the transition
        /// to LoggingInState before returning, which the constructor cannot do because it is
        /// synchronous.
        /// </summary>
        public static async Task<SessionLogic> CreateAsync(ActionCenter actionCenter, Profile profile,
            ITokenProvider tokenProvider, DeviceClaimsHandler deviceClaimsHandler, LoginLogicFactory loginLogicFactory,
            ConnectedLogicFactory connectedLogicFactory, AppConfiguration appConfig, IVersionUpdateLogic versionUpdateLogic,
            StatusProvider statusProvider, SessionDetailsHandler sessionDetailsHandler, ICertificateProvider certificateProvider,
            ClientType clientType, ControllerApi controllerApi, ControllerLoginApi controllerLoginApi)
        {
            var instance = new SessionLogic(actionCenter, profile, tokenProvider, deviceClaimsHandler, loginLogicFactory, connectedLogicFactory, appConfig, versionUpdateLogic, statusProvider, sessionDetailsHandler, certificateProvider, clientType, controllerApi, controllerLoginApi);
            await instance.UpdateInternalStateAsync(new LoggingInState(instance));
            return instance;
        }

        private SessionLogic(ActionCenter actionCenter, Profile profile, ITokenProvider tokenProvider,
            DeviceClaimsHandler deviceClaimsHandler, LoginLogicFactory loginLogicFactory,
            ConnectedLogicFactory connectedLogicFactory, AppConfiguration appConfig, IVersionUpdateLogic versionUpdateLogic,
            StatusProvider statusProvider, SessionDetailsHandler sessionDetailsHandler, ICertificateProvider certificateProvider,
            ClientType clientType, ControllerApi controllerApi, ControllerLoginApi controllerLoginApi)
        {
            ActionCenter = actionCenter;
            // Starting in IdleState gives CreateAsync a state whose DoTransitionAsync decides
            // whether LoggingInState is accepted.
            _internalState = new IdleState(this);
            Profile = profile;
            _tokenProvider = tokenProvider;
            _deviceClaimsHandler = deviceClaimsHandler;
            _loginLogicFactory = loginLogicFactory;
            _connectedLogicFactory = connectedLogicFactory;
            _versionUpdateLogic = versionUpdateLogic;
            _statusProvider = statusProvider;
            _certificateProvider = certificateProvider;
            _settingsManager = appConfig.SettingsManager;
            _secureStorage = appConfig.SecureStorage;
            _platformTools = appConfig.PlatformTools;
            SessionDetailsHandler = sessionDetailsHandler;
            _clientType = clientType;
            _controllerApi = controllerApi;
            _controllerLoginApi = controllerLoginApi;

            // The profile's controller URL and identity provider are copied once here; later
            // profile changes do not reach this LoginData.
            _loginData = new LoginData
            {
                ControllerUrl = profile.ControllerUrl,
                IdentityProvider = profile.IdentityProvider
            };

            // subscribe to ActionCenter events
            ActionCenter.OnAppShortcutLaunched += HandleAppShortcutLaunched;
            // A confirmed message of the day is stored directly by the settings manager, which
            // PrepareStateAsync later consults to drop already-confirmed messages.
            ActionCenter.OnMessageOfTheDayConfirmed += _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;

            // subscribe to tokenProvider events
            tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
            tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
            tokenProvider.OnEntitlementTokensUpdated += SessionDetailsHandler.OnNewEntitlementTokensAsync;
            // Two handlers share this event; multicast delegates run in subscription order, so
            // SessionDetailsHandler's handler is invoked before this class's.
            tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdatedAsync;

            // subscribe to SessionDetailsHandler events
            SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
            SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;

            // The controller can push profile settings that are applied immediately, not just
            // offered.
            _controllerApi.OnForceProfileSettings += HandleForceProfileSettings;
            // Controller login failures can ask for a failover to another profile in the group.
            _controllerLoginApi.OnCollectiveFailoverTriggered += HandleOnCollectiveFailoverTriggered;

            _versionUpdateLogic.UpdateStateChanged += HandleUpdateStateChanged;
            _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;
        }

        /// <summary>
        /// Removes every constructor subscription, then disposes whichever helpers the reached
        /// state created, using null checks because that set varies. The controller login API is
        /// disposed unconditionally, so callers must not reuse it afterwards.
        /// </summary>
        public void Dispose()
        {
            Log.Debug($"Begin dispose");

            // Set before unsubscribing so an entitlement update already in flight sees it and
            // skips auto-update.
            _disposing = true;
            // unsubscribe to ActionCenter events
            ActionCenter.OnAppShortcutLaunched -= HandleAppShortcutLaunched;
            ActionCenter.OnMessageOfTheDayConfirmed -= _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;

            // unsubscribe to tokenProvider events
            _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
            _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
            _tokenProvider.OnEntitlementTokensUpdated -= SessionDetailsHandler.OnNewEntitlementTokensAsync;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdatedAsync;

            // unsubscribe to SessionDetailsHandler events
            SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
            SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;

            _versionUpdateLogic.UpdateStateChanged -= HandleUpdateStateChanged;
            _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;

            _controllerApi.OnForceProfileSettings -= HandleForceProfileSettings;
            _controllerLoginApi.OnCollectiveFailoverTriggered -= HandleOnCollectiveFailoverTriggered;

            _logoutErrorMessage = null;

            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
            _sitesLogic?.Dispose();
            _siteStatusProvider?.Dispose();
            _vpnDriverLogic?.Dispose();
            _deviceNetworkLogic?.Dispose();
            _clientAppLogic?.Dispose();
            _userActionLifeCycleLogic?.Dispose();
            _controllerLoginApi.Dispose();

            Log.Debug($"Dispose finished");
        }

        /// <summary>
        /// No-op when already disconnected. Otherwise the site status provider is marked suspended,
        /// every site is reconciled against an empty site set, and the VPN driver and client apps
        /// run once. The site list is then republished, showing every site Disconnected because
        /// IsSuspended is now true. Sites logic and client app logic must exist, so this only works
        /// in the logged-in phase.
        /// </summary>
        public async Task SuspendAsync(bool byPolicy = false)
        {
            if (ConnectionStatus.IsDisconnected())
                return;

            if (_siteStatusProvider != null)
            {
                _siteStatusProvider.Suspended = true;
            }

            // byPolicy is forwarded so session details can tell a policy-driven suspend (such as a
            // network change) from others.
            SessionDetailsHandler.Suspend(byPolicy);
            var currentTime = Time.GetTimeInSecondsSinceStart();
            // Passing an empty Sites set with the changed flag true makes SitesLogic treat every
            // current site as removed.
            _sitesLogic.SynchronizeSites(new Sites.Types.Sites(), true, currentTime);
            ProcessVpnDriver(currentTime);
            await _clientAppLogic.ProcessAsync();
            UpdateAvailableSites();
        }

        /// <summary>
        /// Null-safe, so it can be called before login has created the sites logic.
        /// </summary>
        public void ResetAllSitesDownTimeStamp() =>_sitesLogic?.ResetAllSitesDownTimeStamp();

        public void Resume()
        {
            // Only a suspended session resumes; a signed-out one has nothing to resume.
            if (!IsSuspended)
                return;

            // The status is written straight onto the current state object, so the UI shows
            // Connecting before sites reconnect.
            _internalState.ConnectionStatus = ConnectionStatus.Connecting;
            //Sometimes with wifi resume from susppend may find a network without internet
            //and this result in an unnecessary long device claim update time time.
            //If the network changes to one with working internet we should stop that timer
            //by updating when next retry to device claim update is necessary
            _controllerLogic.ResetDeviceClaimUpdateTimer();
            // Clears the down timestamps so sites that failed before suspend are retried at once
            // instead of waiting out their back-off.
            ResetAllSitesDownTimeStamp();
            SessionDetailsHandler.Resume();
            if (_siteStatusProvider != null)
            {
                _siteStatusProvider.Suspended = false;
                // Clearing Suspended first matters: UpdateSiteConfig then republishes site
                // configuration for an active session, which ProcessSubLogicAsync will pick up.
                _siteStatusProvider.UpdateSiteConfig();
            }
        }

        public void PortalBannerShown()
        {
            SessionDetailsHandler.OnPortalBannerShown();
        }

        /// <summary>
        /// The apply callback is wrapped as a consumable; before login it waits in LoginData and is
        /// consumed when the LoggedIn state is prepared.
        /// </summary>
        public async Task HandleProfileConfigurationChangedAsync(
            Func<Task> applyProfileConfiguration)
        {
            var consumable = new ProfileConfigurationUpdateConsumable(applyProfileConfiguration);
            await AddConsumableAsync(consumable);
        }

        /// <summary>
        /// The callback clears the group's unavailable marks, turns auto-login on and reloads the
        /// selected profile, so running it signs in to the preferred profile. RetryGuid's string
        /// form is used as the consumable's identifier.
        /// </summary>
        public Task OfferReconnectToPreferredProfileAsync(string preferredProfileName) =>
            AddConsumableAsync(new ReconnectFallbackProfileConsumable(RetryGuid.ToString(), preferredProfileName, () =>
            {
                _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
                _statusProvider.ShouldAutoLogin = true;
                _statusProvider.SetupLogic.RefreshSelectedProfileAsync();
            }));

        /// <summary>
        /// Blocks the raising thread until the status provider has handled the settings;
        /// applyProfilesDirectly is true because the controller forces them.
        /// </summary>
        private void HandleForceProfileSettings(ProfileSettingsContract profileSettings)
        {
            _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(profileSettings, ConfiguringCollectiveIdentifier,
                applyProfilesDirectly: true).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Return value tells the controller logic whether the refresh was taken over here: true
        /// only for a session fallback that should retry on token renewal, after clearing
        /// unavailable marks and reloading the profile.
        /// </summary>
        private bool HandleRefreshSelectedProfile()
        {
            //No session fallback logic if token provider was not updated before token expiration
            if (_statusProvider.IsSessionFallback() && _statusProvider.SetupLogic.ShouldTryReconnectOnTokenRenewal())
            {
                _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
                _statusProvider.SetupLogic.RefreshSelectedProfileAsync();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies per-site data from the entitlement tokens onto the sites SitesLogic reports, then
        /// hands the list to session details. A site without entitlement data gets a null
        /// description and a count of 0. A site missing from the status map, or any site while
        /// suspended, is shown Disconnected.
        /// </summary>
        private void UpdateAvailableSites()
        {
            var sites = _sitesLogic.GetSites();
            sites?.ForEach(site =>
            {
                var authorizationData = _tokenProvider.AuthorizationData;
                var entitlementTokenSignedData =  authorizationData.GetEntitlementTokenData(site.Name);
                site.Description = entitlementTokenSignedData?.SiteInfo.Description;
                site.EntitlementCount = entitlementTokenSignedData?.SiteEntitlements.Entitlements.Count ?? 0;
                // Example: site "A" with no entry in Statuses, or a null Statuses map, falls
                // through both null checks to SiteStatus.Disconnected.
                site.State = IsSuspended ? SiteStatus.Disconnected
                    : _siteStatusProvider.Sites.Statuses?.GetValueOrDefault(site.Name)?.Status ?? SiteStatus.Disconnected;
            });

            // The list may be null if SitesLogic returned none; it is forwarded as is.
            SessionDetailsHandler.UpdateSites(sites);
        }

        /// <summary>
        /// Does nothing outside the logged-in phase, when no user action logic exists.
        /// </summary>
        public void AbortPendingUserActions(Type type) => _userActionLifeCycleLogic?.RemoveRequests(type);

        /// <summary>
        /// Only clears tokens and the pause flag; state changes and credential removal are handled
        /// by ProcessDisconnectingAsync.
        /// </summary>
        private void Logout()
        {
            Log.Info("Logging out from gateways and cleaning up.");
            _tokenProvider.CleanUp();
            // the auto update process might set this to true to prevent the client from starting up again.
            _platformTools.Pause = false;
            Log.Info("Logout done.");
        }

        /// <summary>
        /// Removes the client certificate for this controller, the stored credentials of the
        /// settings manager's current profile, and the OIDC refresh token for this identity
        /// provider name.
        /// </summary>
        private void ClearLoginSettings()
        {
            Log.Info("Removing VPN certificate.");
            _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);

            Log.Info("Removing credentials.");
            _secureStorage.RemoveCredentials(_settingsManager.Profile);

            Log.Info("Removing OIDC refresh token.");
            _secureStorage.RemoveOidcRefreshToken(_loginData.IdentityProvider.Name);
        }

        /// <summary>
        /// Needs the sites logic, so only valid once logged in.
        /// </summary>
        public ConnectedSitesStatus GetConnectedSites() => _sitesLogic.GetConnectedSites();

        /// <summary>
        /// Changed device claims make the current entitlement token stale, so the token is marked
        /// Expired and the claim update timer restarts.
        /// </summary>
        private void HandleDeviceClaimsNeedUpdate()
        {
            _controllerLogic.ResetDeviceClaimUpdateTimer();
            // When device claims are updated, the current device claim token expire as well
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
        }

        /// <summary>
        /// Raised by device network logic; it runs the async suspend to completion on the raising
        /// thread and flags it as policy-driven.
        /// </summary>
        private void HandleNetworkSuspend()
        {
            SuspendAsync(byPolicy: true).GetAwaiter().GetResult();
        }

        private void HandleNetworkResume()
        {
            Resume();
        }

        /// <summary>
        /// A new IP address restarts both controller timers and marks entitlement tokens Expiring
        /// rather than Expired, unlike a device claim change.
        /// </summary>
        private void HandleIpAddressChange()
        {
            _controllerLogic.ResetRetryTimer();
            _controllerLogic.ResetDeviceClaimUpdateTimer();
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
        }

        /// <summary>
        /// Only the newest update result is kept: earlier update consumables are dropped from the
        /// LoginData queue before the new one is added or consumed.
        /// </summary>
        private void HandleUpdateStateChanged(UpdateClientResult updateResult)
        {
            // Remove old UpdateClientConsumable if any
            _loginData.Consumables.RemoveAll(consumable => consumable is UpdateClientConsumable);
            var updateConsumable = new UpdateClientConsumable(updateResult);
            AddConsumableAsync(updateConsumable).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Before login, or after the LoggedIn state is discarded, there is no user action logic,
        /// so consumables wait in LoginData until PrepareStateAsync hands them over.
        /// </summary>
        private async Task AddConsumableAsync(IConsumable consumable)
        {
            if (_userActionLifeCycleLogic == null)
            {
                // If auto update triggers when suspended just add it to the queue
                _loginData.Consumables.Add(consumable);
            }
            else
            {
                await _userActionLifeCycleLogic.ConsumeAsync(consumable);
            }
        }

        /// <summary>
        /// Signs out when user idle time, or optionally idle time of network traffic, exceeds the
        /// controller's inactivity timeout. It is skipped when there is no positive timeout, or
        /// when disconnected and not suspended. Because &amp;&amp; binds tighter than ||, a
        /// suspended session is still checked, so idle sign-out works while suspended.
        /// </summary>
        public async Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime)
        {
            if (ConnectionStatus.IsDisconnected() && !IsSuspended ||
                _tokenProvider.AuthenticationData is not { InactivityTimeoutMinutes: > 0 })
            {
                return;
            }

            // Minutes to seconds: a 15-minute timeout gives 900, so 901 idle seconds signs out and
            // exactly 900 does not.
            var inactivityTimeout = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;

            if (userSecondsIdle > inactivityTimeout)
            {
                Log.Info($"Signing out profile {Profile.Name} after user being inactive for {userSecondsIdle} seconds.");
                await IdleTimeoutLogoutAsync(currentTime);
            }
            else if (_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
            {
                // Example: if the VPN driver last reported 1000 idle seconds and the timeout is
                // 900, the network branch signs out even when the user is active.
                double networkSecondsIdle;
                lock (_networkActivityLock)
                {
                    networkSecondsIdle = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
                }

                if (networkSecondsIdle > inactivityTimeout)
                {
                    Log.Info($"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
                             $"for {networkSecondsIdle:F0} seconds.");
                    await IdleTimeoutLogoutAsync(currentTime);
                }
            }
        }

        /// <summary>
        /// Only failed launches matter: they raise an unsupported-shortcut notice, and only while
        /// user action logic exists.
        /// </summary>
        private void HandleAppShortcutLaunched(string uri, string source, bool succeeded)
        {
            if (!succeeded)
            {
                _userActionLifeCycleLogic?.ConsumeAsync(new UnsupportedShortcutConsumable(source))
                    .GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Records how to log out and queues DisconnectingState; nothing is torn down until the
        /// next ProcessAsync applies the queue. Controller logic's OnLogout is wired to this
        /// method.
        /// </summary>
        public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
        {
            Log.Debug($"Logout request with '{removeCredentials}'");
            _removeCredentialsOnLogout = removeCredentials;
            _logoutErrorMessage = errorMessage;
            _queuedState = new DisconnectingState(this);
        }

        private void HandleSessionDetailsUpdated()
        {
            _statusProvider.SendCurrentState();
        }

        /// <summary>
        /// Forwarded to sites logic only while it exists; earlier or later updates are dropped.
        /// </summary>
        private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
        {
            _sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
        }

        /// <summary>
        /// The driver reports idle seconds; storing now minus that value turns it into a timestamp.
        /// Example: 120 seconds idle sets the last activity two minutes ago.
        /// </summary>
        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            lock (_networkActivityLock)
            {
                _lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
            }
        }

        /// <summary>
        /// Credentials are kept if the app-wide KeepCredentials setting or the identity provider's
        /// Remember Me is set. The localized idle warning becomes the logout error shown at the
        /// next login.
        /// </summary>
        private async Task IdleTimeoutLogoutAsync(Time currentTime)
        {
            // If Remember Me or Keep me signed in was selected, credentials should be preserved
            var rememberMe = ((Profile.IdentityProvider as IRememberMe)?.RememberMe == true);
            var keepCredentials = _statusProvider.AppSettings.KeepCredentials || rememberMe;
            Logout(!keepCredentials,
                new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle"), 0));
            // While suspended, one process cycle runs at once so the queued disconnect is applied
            // without waiting for the next caller cycle.
            if (IsSuspended)
            {
                await ProcessAsync(currentTime);
            }
        }

        /// <summary>
        /// Applies everything that comes with new entitlement tokens: profile settings, controller
        /// client settings, UI settings, policy toggles and auto-update. Client settings and help
        /// URL are read from the token provider's current AuthorizationData rather than the
        /// argument, and each assignment republishes state.
        /// </summary>
        private async Task HandleEntitlementTokenUpdatedAsync(AuthorizationData authorizationData)
        {
            // New tokens count as activity for the device network logic's timeout.
            _deviceNetworkLogic?.ResetTimeout();
            switch (_clientType)
            {
                // Web, Connector and SSO clients never apply controller profile settings;
                // admin-controlled settings are only logged.
                case ClientType.Web:
                case ClientType.Connector:
                case ClientType.Sso:
                    if (authorizationData.ProfileSettings != null &&
                        authorizationData.ProfileSettings.ControlledByAdmin)
                    {
                        Log.Info("Client type doesn't support profile configuration. Disregarding.");
                    }

                    break;
                default:
                    // Settings marked Force, or any settings on a Headless client, are applied
                    // directly; otherwise they are passed on without applying directly.
                    var applyAndEnforceSettings = authorizationData.ProfileSettings is { Force: true } ||
                           _clientType == ClientType.Headless;
                    await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(
                        authorizationData.ProfileSettings, ConfiguringCollectiveIdentifier,
                        applyProfilesDirectly: applyAndEnforceSettings);
                    break;
            }

            ClientSettings = _tokenProvider.AuthorizationData.ClientSettings;
            HelpUrl = _tokenProvider.AuthorizationData.HelpUrl;

            // UI settings are rebuilt from the new client settings on every token update.
            _settingsManager.UiControllerSettings = UiControllerSettingsContract
                .FromControllerSettings(ClientSettings);

            // Policy toggles only affect interactive clients, not the service instance, and only
            // when the controller sent client settings.
            if (_clientSettings != null && !_settingsManager.IsService)
            {
                if (_clientSettings.KeepMeSignedIn == Toggle.Disabled)
                {
                    Log.Info("Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
                    _secureStorage.RemoveCredentials(_settingsManager.Profile);
                }

                // DefaultValue means the controller expresses no policy, so the user's own SAML
                // auto sign-in choice is left alone.
                if (_clientSettings.SamlAutoSignIn != Toggle.DefaultValue)
                {
                    _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Toggle.Enabled);
                }

                if (_clientSettings.AutoStart != Toggle.DefaultValue)
                {
                    _statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
                }
            }

            Log.Trace($"Client auto-update URL '{authorizationData.ClientUpdateUrl}'");
            // Ignoring the client auto-update if there is no URL
            if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
            {
                return;
            }

            if (_disposing)
            {
                Log.Debug("Skipping auto-update because disposing");
                return;
            }

            Log.Debug($"Found client update URL '{authorizationData.ClientUpdateUrl}'");
            // ForceClientUpdate is passed through; the update logic later reports back via
            // HandleUpdateStateChanged.
            _versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl,
                authorizationData.ForceClientUpdate);
        }

        public void HandleConnectionStatusChanged()
        {
            _statusProvider.SendCurrentState();
        }

        /// <summary>
        /// Reached from controller login API, controller logic and sites logic when the collective
        /// seems lost; it only acts for profile groups. It waits while the group's first
        /// unavailability is under a minute old, and skips failover when DNS does not answer.
        /// Otherwise it marks this session unavailable and reloads the selected profile with
        /// auto-login on.
        /// </summary>
        private void HandleOnCollectiveFailoverTriggered()
        {
            if (!_statusProvider.IsProfileGroup)
            {
                return;
            }
            
            Log.Info("Collective failover triggered.");
            var currentTime = DateTimeOffset.Now;
            var firstUnavailableAt = _statusProvider.GetFirstUnavailableAtInGroup();
            // DateTimeOffset subtraction compares absolute instants, so local Now against the
            // stored value gives the true elapsed time. Example: first unavailable 30 seconds ago
            // gives 0.5 minutes, below the 1.0 limit, so failover waits.
            var timeFromFirstUnavailableAt = (currentTime - firstUnavailableAt).TotalMinutes;
            const double minutesLimit = 1.0;
            if (timeFromFirstUnavailableAt < minutesLimit)
            {
                Log.Warn($"All profiles are unavailable. Waiting until next retry.");
                return;
            }

            if (!_controllerLoginApi.IsDnsResponsive().GetAwaiter().GetResult())
            {
                // If the DNS server doesn't respond, don't assume that the collective is unreachable.
                // Stay connected and wait for the next attempt after another 30 seconds.
                Log.Info("Looks like a local network problem, skipping failover.");
                return;
            }

            // The UTC stamp marks this profile as unavailable so the profile refresh can move to
            // another one.
            UnavailableAt = DateTimeOffset.UtcNow;
            _statusProvider.ShouldAutoLogin = true;
            _statusProvider.SetupLogic.RefreshSelectedProfileAsync();
        }

        /// <summary>
        /// Returns true when the controller answered, false when it failed or the wait was
        /// cancelled, and null when DNS itself does not respond. An uninitialized controller
        /// connection is initialized; otherwise the identity provider is fetched by name. Both
        /// calls block, so they run on the thread pool.
        /// </summary>
        public async Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
        {
            //This section is in the best case responsibility of SetUpLogic but its simpler to call connectionApi from here
            //than sync another login logic
            try
            {
                // The token only stops Task.Run from starting the work; a call already running is
                // not cancelled, hence the check after it.
                await Task.Run(() =>
                {
                    if (!_controllerLoginApi.IsControllerInitialized())
                    {
                        _controllerLoginApi.InitializeController(_loginData.ControllerUrl, null, _loginData.IdentityProvider.Name,
                            null, out var identityProvider, out _, out _);
                    }
                    else
                        _controllerApi.FetchIdentityProviderByName(_loginData.IdentityProvider.Name);
                }, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception)
            {
                // A failure with silent DNS is treated as a local network problem, so the profile
                // is not marked unavailable.
                if (!await _controllerLoginApi.IsDnsResponsive())
                {
                    // If the DNS server doesn't respond, don't assume that the collective is unreachable.
                    // Try again later.
                    Log.Info("Looks like a local network problem, will not try other profiles yet.");
                    return null;
                }
                UnavailableAt = DateTimeOffset.UtcNow;
                // A confirmed unreachable controller gets an unavailable stamp and its API state
                // is cleaned up before reporting false.
                _controllerApi.CleanUp();
                return false;
            }

            if (cancellationToken.IsCancellationRequested)
                return false;

            return true;
        }

        /// <summary>
        /// Applies the queued state before processing so a Logout takes effect in the same cycle.
        /// InvalidOperationException from the state is logged and the controller and login logic
        /// are disposed without rethrowing; other exceptions propagate to the caller.
        /// </summary>
        public async Task ProcessAsync(Time currentTime)
        {
            await UpdateToQueuedStateAsync();

            try
            {
                await _internalState.ProcessAsync(currentTime);
            }
            catch (InvalidOperationException e)
            {
                Log.Warn($"InvalidOperationException in Session Process: {e.Message}");
                _controllerLogic?.Dispose();
                _loginLogic?.Dispose();
            }
        }

        /// <summary>
        /// True only when the first pending login action carries error code 402; false when there
        /// is no such action or it has no message.
        /// </summary>
        public bool IsLicenseExpiredErrorMessage()
        {
            var action = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();

            return action is not null ? action.ErrorMessage?.Code == 402 : false;
        }

        /// <summary>
        /// Does nothing when there is no pending login action.
        /// </summary>
        public void ClearLoginErrorMessage()
        {
            var action = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
            action?.RemoveErrorMessage();
        }

        /// <summary>
        /// Runs once per logout. When credentials are to be removed it wipes stored credentials,
        /// certificate, refresh token, cookies, Remember Me and any certificate pin. Then it clears
        /// tokens and session data and moves back to logging in with auto-login off. The profile
        /// refresh goes after the transition so a new login logic exists for it.
        /// </summary>
        internal async Task ProcessDisconnectingAsync()
        {
            Log.Info("Disconnecting.");

            if (_removeCredentialsOnLogout)
            {
                ClearLoginSettings();
                _platformTools.ClearCookies();
                _statusProvider.AppSettings.Setup.ClearRememberMe();

                (Profile.IdentityProvider as IdentityProviders.CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
            }

            Logout();

            // Carries the controller's Keep me signed in policy into the next login, since
            // ClientSettings belongs to the session being left.
            _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;

            ActionCenter.CleanUp();
            SessionDetailsHandler.CleanUp();

            _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();
            await UpdateInternalStateAsync(new LoggingInState(this));
            // Set after the transition; the new login logic reads ShouldAutoLogin through a lambda
            // when it runs, so this value is the one it sees and the user is not signed straight
            // back in.
            _statusProvider.ShouldAutoLogin = false;
            _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
            _statusProvider.SetupLogic.RefreshSelectedProfileAsync();
            Log.Debug($"Disconnect complete, internal state '{_internalState}'");
        }

        /// <summary>
        /// One pass over the logged-in helpers. Nothing runs when the platform says the client
        /// should not run. Device network logic runs even while suspended, but everything after it
        /// waits until Resume clears the flag. The order runs user actions, controller, VPN driver,
        /// site sync and client apps, then the site list is published.
        /// </summary>
        internal async Task ProcessSubLogicAsync(Time currentTime)
        {
            if (!_platformTools.ShouldIBeRunning)
            {
                return;
            }

            _deviceNetworkLogic.Process(currentTime);

            if (IsSuspended)
            {
                return;
            }

            await _userActionLifeCycleLogic.ProcessAsync();
            await _controllerLogic.ProcessAsync(currentTime);

            ProcessVpnDriver(currentTime);

            // Sites are only rebuilt when the site status provider reports a change; the flag and
            // current set are both forwarded.
            var hasChanged = _siteStatusProvider.GetSitesOnChange(out var sites);
            _sitesLogic.SynchronizeSites(sites, hasChanged, currentTime);
            await _clientAppLogic.ProcessAsync();

            UpdateAvailableSites();
        }

        /// <summary>
        /// An incompatible driver API is only logged and the session stays up. A driver malfunction
        /// queues a logout that keeps credentials and shows the driver's message.
        /// </summary>
        private void ProcessVpnDriver(Time currentTime)
        {
            try
            {
                _vpnDriverLogic.Process(currentTime);
            }
            catch (ApiVersionIncompatibleException vpnDriverException)
            {
                Log.Error($"Incompatible TUN driver detected. Details: {vpnDriverException.Message}");
            }
            catch (VpnDriverMalfunctionException vpnDriverException)
            {
                Log.Error($"Error in TUN driver. Error: {vpnDriverException.Message}");
                Logout(false, new ErrorMessage(vpnDriverException.Message, 0));
            }
        }

        /// <summary>
        /// Hands the last logout error and credential flag to the login logic, and clears the error
        /// after the first pass so it is shown once. When login finishes it moves to LoggedIn with
        /// the configured connecting timeout and runs the helpers at once, so connecting does not
        /// wait for the next cycle.
        /// </summary>
        internal async Task ProcessLoggingInAsync(Time currentTime)
        {
            var loginFinished = await _loginLogic.ProcessAsync(_logoutErrorMessage, _removeCredentialsOnLogout, currentTime);
            _logoutErrorMessage = null;

            if (!loginFinished)
            {
                return;
            }

            Log.Debug("Login finished.");
            // If the current state accepts this, PrepareStateAsync has built the helpers used by
            // the next three calls.
            await UpdateInternalStateAsync(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout));

            _deviceNetworkLogic?.Process(currentTime);
            ProcessVpnDriver(currentTime);
            await ProcessSubLogicAsync(currentTime);
        }

        /// <summary>
        /// Writes the entitlement contracts as indented JSON to entitlements.json in the given
        /// directory, replacing any existing file, then lets the VPN driver log its own details if
        /// it exists.
        /// </summary>
        public void LogExtraInfo(string systemTempDir)
        {
            var json = SessionDetailsHandler.GetEntitlementsContracts().ToJson(Serializer.IndentedJson);
            File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json"), json);
            _vpnDriverLogic?.LogExtraInfo();
        }

        private async Task UpdateToQueuedStateAsync()
        {
            if (_queuedState == null)
            {
                return;
            }

            Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
            await UpdateInternalStateAsync(_queuedState);
            // Cleared even when the transition is refused, so a rejected queued state is dropped
            // rather than retried.
            _queuedState = null;
        }

        /// <summary>
        /// The current state decides whether the new state is allowed; on refusal nothing changes.
        /// The log is written before assignment so it shows both new and previous state.
        /// </summary>
        private async Task UpdateInternalStateAsync(SessionLogicState newState)
        {
            if (!await _internalState.DoTransitionAsync(newState))
            {
                return;
            }

            Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");
            _internalState = newState;
        }

        /// <summary>
        /// Builds helpers for the state being entered; states other than LoggingIn and LoggedIn
        /// need nothing. For LoggedIn the order follows dependencies: site status provider, device
        /// network, VPN driver, user actions, sites, client apps, then controller logic.
        /// </summary>
        public async Task PrepareStateAsync(IInternalState internalState)
        {
            Log.Debug($"Prepare state '{internalState.PrintClassName()}'");
            switch (internalState)
            {
                case LoggingInState:
                    // ShouldAutoLogin is passed as a lambda so the login logic sees later changes
                    // made by failover or disconnect.
                    _loginLogic = _loginLogicFactory.Create(_loginData, () => _statusProvider.ShouldAutoLogin,
                        isSso: _clientType == ClientType.Sso);
                    break;
                case LoggedInState:
                {
                    _siteStatusProvider = _connectedLogicFactory.CreateSiteStatusProvider(_loginData);
                    _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
                    // We need to initialize before lambda do the `Process` call
                    _deviceNetworkLogic.Initialize();
                    _deviceNetworkLogic.OnSuspend += HandleNetworkSuspend;
                    _deviceNetworkLogic.OnResume += HandleNetworkResume;
                    _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;
                    _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
                    _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;

                    // Restarts the network idle clock at login so time spent before connecting
                    // does not count toward the inactivity timeout.
                    lock(_networkActivityLock)
                    {
                        _lastNetworkActivity = DateTimeOffset.UtcNow;
                    }

                    _userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);

                    // Ensure that the UserAction lifetime logic consumes all consumables also from the LoginData,
                    // since those are needed regardless of the provider state
                    _loginData.Consumables.RemoveAll(consumable => consumable is MotdConsumable motd &&
                        _settingsManager.IsConfirmedMessageOfTheDay(motd.Collective, motd.Message));
                    await _userActionLifeCycleLogic.ConsumeAsync(_loginData.Consumables);

                    _sitesLogic = _connectedLogicFactory.CreateSitesLogic(_tokenProvider,
                        _userActionLifeCycleLogic, _siteStatusProvider);
                    // Losing every site is treated as a collective failover, using the same
                    // handler as the controller events.
                    _sitesLogic.OnAllSitesUnavailable += HandleOnCollectiveFailoverTriggered;

                    _clientAppLogic = _connectedLogicFactory.CreateClientAppLogic(_tokenProvider, _sitesLogic,
                        _userActionLifeCycleLogic);
                    // Client apps parse the current site entitlements now instead of waiting for
                    // the next token update.
                    _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData.SiteEntitlements);

                    _controllerLogic = _connectedLogicFactory.CreateControllerLogic(_loginData, _userActionLifeCycleLogic,
                        _siteStatusProvider);
                    // A logout raised by the controller logic goes through the public Logout, so
                    // it is queued like any other.
                    _controllerLogic.OnLogout += Logout;
                    _controllerLogic.OnCollectiveFailoverTriggered += HandleOnCollectiveFailoverTriggered;
                    _controllerLogic.OnRefreshSelectedProfile += HandleRefreshSelectedProfile;
                    // Site configuration is pushed last, once every consumer has been created.
                    _siteStatusProvider.UpdateSiteConfig();
                    break;
                }
            }
        }

        /// <summary>
        /// Releases what the discarded state owned. Leaving LoggedIn drops controller and user
        /// action logic but keeps network, VPN, sites and client apps for the Disconnecting state,
        /// which releases them in turn. The login logic is only dereferenced here.
        /// </summary>
        public void DiscardState(IInternalState internalState)
        {
            Log.Debug($"Discard state '{internalState.PrintClassName()}'");
            switch (internalState)
            {
                case LoggingInState:
                    _loginLogic = null;
                    break;
                case LoggedInState:
                    _controllerLogic.OnLogout -= Logout;
                    _controllerLogic.OnCollectiveFailoverTriggered -= HandleOnCollectiveFailoverTriggered;
                    _controllerLogic.OnRefreshSelectedProfile -= HandleRefreshSelectedProfile;
                    _controllerLogic.Dispose();
                    _controllerLogic = null;
                    _userActionLifeCycleLogic.Dispose();
                    _userActionLifeCycleLogic = null;
                    // Only the idle report is unhooked here; the VPN driver itself is disposed
                    // when the Disconnecting state is discarded.
                    _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
                    break;

                case DisconnectingState:
                    _deviceNetworkLogic.OnSuspend -= HandleNetworkSuspend;
                    _deviceNetworkLogic.OnResume -= HandleNetworkResume;
                    _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
                    _deviceNetworkLogic.Dispose();
                    _deviceNetworkLogic = null;
                    _vpnDriverLogic.Dispose();
                    _vpnDriverLogic = null;
                    _siteStatusProvider.Dispose();
                    _siteStatusProvider = null;
                    _sitesLogic.OnAllSitesUnavailable -= HandleOnCollectiveFailoverTriggered;
                    _sitesLogic.Dispose();
                    _sitesLogic = null;
                    _clientAppLogic.Dispose();
                    _clientAppLogic = null;
                    break;
            }
        }
    }
}
