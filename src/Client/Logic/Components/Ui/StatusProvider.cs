/*
 * Bridges the UI to session, setup, settings and storage logic: UI calls are passed on to those
 * components, and their events are re-raised as this provider's events, usually followed by a
 * state push. No session is held here; session-dependent properties read the collection's current
 * session on each access and fall back to default instances when none is active. When the
 * collection reports a session change, handlers are detached from the current session's action
 * center and details and attached to the new session's. SessionCollectionLogic is wired through
 * its setter, not the constructor, and must be assigned before calls that use it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.Logic.Components.Ui {
    /// <summary>
    /// Provides basic services for the UI to function.
    /// This class will act as a bridge between user facing applications
    /// and the actual internal logic.
    /// </summary>
    public class StatusProvider: IActionCenterConsumer {
        public Setup.SetupLogic SetupLogic {
            get;
        }
        
        SessionCollectionLogic _sessionCollectionLogic;

        /// <summary>
        /// The getter is private, so other code can only hand this logic in; each assignment
        /// subscribes this provider to its state, profile-switch-finished and profile-selected
        /// events.
        /// </summary>
        public SessionCollectionLogic SessionCollectionLogic {
            private get => _sessionCollectionLogic;
            set {
                _sessionCollectionLogic = value;
                _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
                _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
                // The selected profile id is written to the settings manager's Profile.
                _sessionCollectionLogic.OnProfileSelected += (profileId) => _settingsManager.Profile = profileId;
            }
        }

        public bool IsSessionFallback() => _sessionCollectionLogic.IsFallbackSession();
        public DateTimeOffset GetFirstUnavailableAtInGroup() => _sessionCollectionLogic.GetFirstUnavailableAtInGroup();

        public event SuspendOrResumeDelegate? OnSuspendOrResume;
        public event CleanUpStateDelegate? OnCleanUpState;
        public event SendCurrentStateDelegate? OnSendCurrentState;
        public event SendStoredSettingsDelegate? OnSendStoredSettings;
        public event ShutdownDelegate? OnShutdown;
        public event ReadyDelegate? OnReady;
        public event PendingConsumerActionsUpdatedDelegate? OnPendingConsumerActionsUpdated;
        public event SamlLinkDelegate? OnSendSamlLink;
        public event WeblinkActivatedDelegate? OnSendWeblink; 
        public event LogoutDelegate? OnLogout;
        public event System.Action? OnWebStatusUpdated;

        readonly LogPackageHandler _logPackageHandler;
        readonly ISettingsManager _settingsManager;
        readonly ISecureStorage _secureStorage;
        readonly ISystemInformationProvider _systemInformationProvider;
        public readonly AppSettings AppSettings;
        /// <summary>
        /// Set by ReloadWebProfiles when the connection is not idle; Logout clears it and runs the
        /// deferred reload.
        /// </summary>
        bool _profilesNeedReload;
        readonly SessionCollection _sessionCollection;
        
        /// <summary>
        /// Subscribes to setup updates, log saving, storage reloads, session changes and profile
        /// switch starts; the session collection logic is not a parameter and arrives later through
        /// its setter.
        /// </summary>
        public StatusProvider(Setup.SetupLogic setupLogic, LogPackageHandler logPackageHandler, ISettingsManager settingsManager, ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider, AppSettings appSettings, SessionCollection sessionCollection) {
            SetupLogic = setupLogic;
            SetupLogic.OnSetupUpdated += SendCurrentState;
            _logPackageHandler = logPackageHandler;
            _logPackageHandler.OnSaveLogs += HandleSaveLogs;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _secureStorage.OnReload += ReloadWebProfiles;
            _systemInformationProvider = systemInformationProvider;
            AppSettings = appSettings;
            _sessionCollection = sessionCollection;
            _sessionCollection.OnSessionChanging += HandleSessionChanging;
            _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
        }

        /// <summary>
        /// With no current session there is no action center, so a new empty list is returned
        /// rather than null.
        /// </summary>
        public List<IAction> GetPendingConsumerActions() {
            return ActionCenter == null ? new List<IAction>() : ActionCenter.GetPendingConsumerActions();
        }

        public ProviderActions.IUserAction GetUserActionFromId(string id) {
            return ActionCenter?.GetUserActionFromId(id);
        }

        /// <summary>
        /// Marks the switch as Switching with the current time and pushes state so the UI can show
        /// a switch under way.
        /// </summary>
        void HandleOnStartProfileSwitch() {
            AppSettings.LastProfileSwitch = new SwitchingProfileInformation {
                SwitchingStatus = ProfileSwitching.Switching,
                Timestamp = DateTimeOffset.Now
            };
            SendCurrentState();
        }

        /// <summary>
        /// Only a switch recorded as Switching moves to Done; otherwise LastProfileSwitch is left
        /// alone. Unlike the start handler, no state is sent.
        /// </summary>
        void HandleOnFinishProfileSwitch() {
            if (AppSettings.LastProfileSwitch.SwitchingStatus == ProfileSwitching.Switching) {
                AppSettings.LastProfileSwitch = new SwitchingProfileInformation {
                    SwitchingStatus = ProfileSwitching.Done,
                    Timestamp = DateTimeOffset.Now
                };
            }
        }

        /// <summary>
        /// Detaches the forwarding handlers from whatever session the collection reports as
        /// current, then attaches them to the session passed in, so forwarded action center and web
        /// status events come from that session.
        /// </summary>
        void HandleSessionChanging(ISessionLogic? sessionLogic) {
            if (ActionCenter != null)
            {
                ActionCenter.OnPendingConsumerActionsUpdated -= NotifyOnPendingConsumerActionsUpdated;
                ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
                ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
                ActionCenter.OnSendCurrentState -= SendCurrentState;
            }

            if (SessionDetailsHandler != null)
            {
                SessionDetailsHandler.OnWebStatusUpdated -= OnWebStatusUpdated;
            }

            if (sessionLogic == null) {
                Log.Info("No session currently in use");
                return;
            }

            // Inside this class the event name yields its current delegate, so the session handler
            // receives the subscribers present right now; handlers added to OnWebStatusUpdated
            // later are not forwarded, and with none nothing is attached.
            sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += OnWebStatusUpdated;
            // Raised immediately so the UI can refresh web status for the new session.
            OnWebStatusUpdated?.Invoke();

            Log.Debug("Session has been updated");
            sessionLogic.ActionCenter.OnPendingConsumerActionsUpdated += NotifyOnPendingConsumerActionsUpdated;
            sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
            sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
            sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
        }

        /// <summary>
        /// The event carries no data; listeners read the new state back through this provider's
        /// properties.
        /// </summary>
        public void SendCurrentState() {
            OnSendCurrentState?.Invoke();
        }

        public void CleanState() {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        /// <summary>
        /// Logs out through the session collection logic with null as its second argument, then
        /// runs a reload deferred while a connection was active; the flag is cleared first so one
        /// deferral yields one reload.
        /// </summary>
        public void Logout(bool clearCredentials) {
            Log.Debug("Logging out");
            _sessionCollectionLogic.Logout(clearCredentials, null);
            if (_profilesNeedReload) {
                _profilesNeedReload = false;
                SetupLogic.ReloadProfilesForWebAsync();
            }
        }

        /// <summary>
        /// Listeners are notified only after the collection's suspend has completed; Resume does
        /// the same synchronously.
        /// </summary>
        public async Task SuspendAsync() {
            Log.Debug("Suspending");
            await this.SessionCollectionLogic.SuspendAsync();
            NotifyOnSuspendOrResume();
        }

        public void Resume() {
            Log.Debug("Resuming");
            this.SessionCollectionLogic.Resume();
            NotifyOnSuspendOrResume();
        }

        public void Shutdown() {
            Log.Debug("Shutting down");
            OnShutdown?.Invoke();
        }

        /// <summary>
        /// The profile change is started but not awaited, so this returns before it completes.
        /// </summary>
        public void SwitchProfile(string id) {
            Log.Debug("Switch profile " + id);
            SetupLogic.SetProfileAsync(id);
        }

        public void AbortProfileSelection() => _sessionCollectionLogic.AbortProfileSelection();

        public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;
        
        /// <summary>
        /// Reloads right away only while the connection is Idle; otherwise it sets the flag and the
        /// next Logout performs the reload.
        /// </summary>
        public void ReloadWebProfiles() {
            Log.Info("Signal received for reloading web profiles.");

            if (ConnectionStatus == ConnectionStatus.Idle) {
                SetupLogic.ReloadProfilesForWebAsync();
                return;
            }

            _profilesNeedReload = true;
        }

        public void ClearProfiles() {
            foreach (Profile profile in _sessionCollection.Profiles) {
                SetupLogic.RemoveProfileAsync(profile);
            }
        }

        /// <summary>
        /// Only secure storage and the settings manager are wiped; AppSettings and the current
        /// session are not touched here.
        /// </summary>
        public void WipeData() {
            Log.Debug("Wiping data");
            
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        /// <summary>
        /// Handles the UI's ready signal; a non-empty stored-settings blob is loaded into secure
        /// storage first, then AutoSaml and NoIntroMessage are re-read from the settings manager so
        /// AppSettings matches the restored values.
        /// </summary>
        public void Ready(ReadyParams readyParams) {
            if (Log.IsDebugEnabled) {
                Log.Debug("NotifyOnReady with '" + Utility.Json.Serializer.ToJson(readyParams) + "'");
            }
            Log.Trace("Received ready");
            if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob)) {
                Log.Info("Received storage blob from the UI.");
                _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);

                AppSettings.AutoSaml = _settingsManager.AutoSaml;
                AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
                // The banner is marked shown on the session details, which are the default
                // instance when no session is active.
                if (AppSettings.NoIntroMessage) {
                    SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
                }
            }

            // Ready and state are sent before ShouldAutoLogin is assigned, so code run by those
            // listeners still sees the previous value.
            OnReady?.Invoke();
            SendCurrentState();
            ShouldAutoLogin = readyParams.AutoLogin;
        }

        /// <summary>
        /// Each of these setters changes AppSettings and then calls UpdateSettings, which stores it
        /// and pushes state unless running as a service.
        /// </summary>
        public void SetAutoStart(bool autoStart) {
            AppSettings.AutoStart = autoStart;
            UpdateSettings(AppSettings);
        }

        public void SetAutoSaml(bool autoSaml) {
            AppSettings.AutoSaml = autoSaml;
            UpdateSettings(AppSettings);
        }

        public void SetKeepCredentials(bool value)
        {
            AppSettings.KeepCredentials = value;
            UpdateSettings(AppSettings);
        }

        public void SetPinCaching(bool pinCaching) {
            AppSettings.PinCaching = pinCaching;
            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// Unlike the other setters, the locale only switches the UI language; it is not stored in
        /// AppSettings and sends no state.
        /// </summary>
        public void SetLocale(string locale) {
            Log.Info("Setting locale to " + locale + ".");
            Resources.I18NHelper.SetLanguageFromLocale(locale);
        }

        public void SetNoIntroMessage(bool noIntroMessage) {
            AppSettings.NoIntroMessage = noIntroMessage;
            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// The version is only logged and the host goes to AppSettings.BrowserHost; the other
        /// values are passed to the system information provider.
        /// </summary>
        public void SetSystemInformation(string locale, string os, string version, string deviceId,
            object browser, string host) {
            Log.Info(
                $"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
            _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
            AppSettings.BrowserHost = host;
        }

        public string SaveLogs() {
            return _logPackageHandler.SaveLogs();
        }

        public void PortalIntroductionShown() {
            SessionCollectionLogic.PortalBannerShown();
        }
        
        /// <summary>
        /// Hands a secure storage blob to listeners; Ready is where such a blob comes back from the
        /// UI and is loaded.
        /// </summary>
        public void SendStoredSettings(string secureStorageBlob) {
            OnSendStoredSettings?.Invoke(secureStorageBlob);
        }

        /// <summary>
        /// Fallbacks used when no session is current, so the matching properties below never return
        /// null.
        /// </summary>
        private readonly AppShortcutStore _defaultShortcutStore = new();

        private readonly ControllerDefinedClientSettings _clientSettingsDefault = new();

        private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new();

        public IActionCenter? ActionCenter => CurrentSessionLogic?.ActionCenter;
        public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;
        public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;
        public string? HelpUrl => CurrentSessionLogic?.HelpUrl;
        public bool ShouldAutoLogin { get; set; }
        public bool IsProfileGroup =>  CurrentSessionLogic.Profile.Grouping != null;

        public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;

        /// <summary>
        /// The session's status is cast through its integer value into this namespace's
        /// ConnectionStatus, so the two enums must keep the same numbers; with no session the value
        /// is 0.
        /// </summary>
        public ConnectionStatus ConnectionStatus => (ConnectionStatus) (int) (CurrentSessionLogic?.ConnectionStatus ?? 0);
        public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;

        public string? CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;
        public IReadOnlyList<String> ProfilesControlledByAdminCollectives
        {
            get => _settingsManager.ProfilesControlledByAdminCollectives;
            set => _settingsManager.ProfilesControlledByAdminCollectives = value;
        }

        /// <summary>
        /// Copies the five persisted settings to the settings manager; turning pin caching off also
        /// removes the cached pin from the selected profile's certificate when that profile logs in
        /// with a certificate.
        /// </summary>
        private void UpdateSettings(AppSettings settings) {
            Log.Trace("[NotifyOnSettingsUpdated]");
            // The below settings are read every time the UI is spawned in the console user session or in the DLL. When
            // the core is running in Windows service without UI, then there is nobody to read this and the settings
            // update in the service is sufficient for those settings.
            if (_settingsManager.IsService) {
                return;
            }

            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
            _settingsManager.KeepCredentials = settings.KeepCredentials;
            _settingsManager.PinCaching = settings.PinCaching;
            _settingsManager.NoIntroMessage = settings.NoIntroMessage;

            if (!settings.PinCaching && _sessionCollection.SelectedProfile?.IdentityProvider is CertificateProvider certificateProvider) {
                certificateProvider.SecureCertificate?.RemoveCertificatePin();
            }
            SendCurrentState();
        }

        private void NotifyOnSuspendOrResume() {
            Log.Trace("[NotifyOnSuspendOrResume]");
            OnSuspendOrResume?.Invoke();
            SendCurrentState();
        }

        /// <summary>
        /// Null settings or a null collective identifier end the call before anything changes or
        /// any state is sent.
        /// </summary>
        public async Task NotifyOnProfileConfigurationsUpdatedAsync(ProfileSettingsContract profileSettings,
            ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly) {
            Log.Trace("[NotifyOnProfileConfigurationReceived]");
            if (profileSettings == null) {
                Log.Debug("Empty profile configuration received. Disregarding.");
                return;
            }
            
            if (configuringCollectiveIdentifier == null) {
                Log.Warn("Not possible to configure profiles without collective identifier.");
                return;
            }

            if (applyProfilesDirectly) {
                ShouldAutoLogin = true;
            }

            var needsUserAction = SetupLogic.HandleProfileConfiguration(profileSettings,
                configuringCollectiveIdentifier, applyProfilesDirectly);
            // When setup needs the user's input, a user action is added whose callback applies the
            // configurations from disk; otherwise any such pending action is removed.
            if (needsUserAction) {
                await SessionCollectionLogic.AddProfileConfigurationUserActionAsync(() => SetupLogic
                    .ApplyProfileConfigurationsFromDiskAsync());
            } else {
                SessionCollectionLogic.RemoveProfileConfigurationUserAction();
            }
            SendCurrentState();
        }

        private void NotifyOnPendingConsumerActionsUpdated() {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
            OnPendingConsumerActionsUpdated?.Invoke();
            SendCurrentState();
        }

        /// <summary>
        /// Without an instance, only the first subscriber receives the link, invoked dynamically
        /// with a null instance; with an instance every subscriber gets it.
        /// </summary>
        private void NotifyOnSendSamlLink(string url, Guid? instance) {
            Log.Trace("[NotifyOnSendSamlLink]");
            if (instance == null) {
                OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, null);
                return;
            }
            
            OnSendSamlLink?.Invoke(url, instance);
        }

        private void NotifyOnSendWeblink(string url) {
            Log.Trace("[NotifyOnSendWeblink]");
            OnSendWeblink?.Invoke(url);
        }

        /// <summary>
        /// Runs while a log package is saved: the current session, if any, writes extra information
        /// into the temp directory, and the shortcut store, the default one with no session, is
        /// returned.
        /// </summary>
        private AppShortcutStore HandleSaveLogs(string systemTempDir) {
            CurrentSessionLogic?.LogExtraInfo(systemTempDir);
            return AppShortcutStore;
        }

        /// <summary>
        /// Every session-dependent member reads through here on each access, so results follow the
        /// collection's current session at that moment.
        /// </summary>
        private ISessionLogic? CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;
    }
}
