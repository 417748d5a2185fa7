/*
 * Keeps the client's connection profiles in sync with stored settings, user actions and
 * configurations pushed by a Collective, all applied to one shared Setup object. Public methods
 * mostly wrap their work in unstarted tasks on a concurrent queue. The OnSetupWillBeUpdated event
 * fires when work is queued, and Process later runs each task on the caller's thread, raising
 * OnSetupUpdated after each one. In service or web mode, Process also re-runs the setup retrieval
 * on an increasing retry timer whenever the queue is idle. CreateProfile resets that timer once a
 * profile has been created.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Resources;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;
using System.Collections.Concurrent;
using System.Data;
using System.Runtime.CompilerServices;

namespace Shared.Client.Logic.Components.Setup;
public class SetupLogic
{
    /// <summary>
    /// Shared profile store that every queued task reads and changes; tasks run one at a time only
    /// because Process drains the queue sequentially.
    /// </summary>
    private readonly Setup _currentSetup;

    public event Action OnSetupWillBeUpdated;
    public event SetupUpdated OnSetupUpdated;
    public event InitializeSetupResult OnInitializeSetupResult;

    /// <summary>
    /// Set once InitializeSetup finds at least one valid stored URL to turn into profiles; it is
    /// never cleared here.
    /// </summary>
    public bool WillMigrate { get; private set; }

    /// <summary>
    /// Holds unstarted tasks. Nothing runs until Process dequeues it, so awaiters returned by the
    /// *Async methods complete only after a Process call.
    /// </summary>
    private readonly ConcurrentQueue<Task> _taskProcessingQueue = new ConcurrentQueue<Task>();
    private readonly App.Interfaces.ISettingsManager _settingsManager;
    private readonly Func<IControllerLoginApi> _controllerLoginApiFactory;
    private readonly RetryTimer _headlessRetryTimer;

    public SetupLogic(Setup setup, App.Interfaces.ISettingsManager settingsManager, Func<IControllerLoginApi> controllerLoginApiFactory)
    {
        _currentSetup = setup;
        _settingsManager = settingsManager;
        _controllerLoginApiFactory = controllerLoginApiFactory;
        // Starts inactive; RetrieveSetupAsync arms it only in service or web mode, so desktop
        // clients never retry on their own.
        _headlessRetryTimer = new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive);

        // Queues the first retrieval; it runs on the first Process call, and the event fired
        // inside has no subscribers yet at construction time.
        RetrieveSetupAsync();
    }

    public void RetrieveSetupAsync()
    {
        // Tasks queued from inside a running task are still picked up by the same Process drain,
        // because its loop keeps dequeuing until the queue is empty.
        _taskProcessingQueue.Enqueue(new Task(() =>
        {
            if (_settingsManager.IsService || _settingsManager.IsWeb)
            {
                // Re-arms the retry timer each time. If this retrieval still leaves no profile,
                // Process will queue another retrieval after the timer expires.
                _headlessRetryTimer.RestartTimer(Time.GetTimeInSecondsSinceStart(), RetryTimer.Behavior.Normal);
            }

            // Pending Collective configurations are applied and removed from disk first, so the
            // profile list below already includes their changes.
            ApplyProfileConfigurationsFromDisk();

            // Preload is needed before deciding what profile is used.
            // After preload the Profiles will be ready if they are preload-able.
            _currentSetup.Preload();

            // For example, if the ids are [p1, p2] and the stored setting is "old", the setting is
            // rewritten to p1, which is then selected.
            List<string> profileIds = _currentSetup.Profiles.Select(p => p.ExtractedId).ToList();
            string currentProfile = _settingsManager.Profile;

            if (profileIds.Count == 0)
            {
                // No profile, which means configuration is needed.
                Debug.Log.Info("No profiles found. Checking stored setup.");

                InitializeSetup();
            }
            else
            {
                if (profileIds.Contains(currentProfile) == false)
                {
                    // Profile settings has no profile, or a profile which cant exist.
                    // Replace it with the first profile as current profile.
                    string newCurrentProfileId = profileIds.First();

                    _settingsManager.Profile = newCurrentProfileId;
                    currentProfile = newCurrentProfileId;
                }

                _currentSetup.SetProfile(currentProfile);
            }
        }));

        // Fires after enqueueing, so listeners see the queued work as pending even though the task
        // has not run yet.
        OnSetupWillBeUpdated?.Invoke();
    }

    public delegate void InitializeSetupResult(string errorMessage);
    public delegate void SetupUpdated();

    /// <summary>
    /// Builds profiles from the stored default-profile URLs and the single configured controller
    /// URL when no profiles exist yet. It reports the outcome once through OnInitializeSetupResult;
    /// a null message means no error was recorded.
    /// </summary>
    private void InitializeSetup()
    {
        // Cleared up front so that only errors from this run are reported. CheckProfile and the
        // creation loop below may set it again.
        _currentSetup.ErrorMessage = null;
        List<string> defaultProfiles = _settingsManager.DefaultProfiles ?? new List<string>();
        string controllerUrlString = _settingsManager.ControllerUrl?.ToString();
        // The controller URL is appended even when null and then dropped by the filter. For
        // example, defaults [a, b] with no controller URL leave at most [a, b], minus any that
        // fail validation.
        List<string> controllerUrls = defaultProfiles.Append(controllerUrlString)
            .Where(x => !string.IsNullOrEmpty(x) && CheckProfile(x))
            .ToList();

        // No stored profile - no need to spend time preloading or fetching the currentSettings.ClientEventsConfiguration.
        if (!controllerUrls.Any())
        {
            Debug.Log.Info("No setup is stored.");

            // Something was configured but none of it validated. CheckProfile normally leaves its
            // own message, and the generic invalid-URL text is used only if none was set.
            if (defaultProfiles.Any() || !string.IsNullOrEmpty(controllerUrlString))
            {
                _currentSetup.ErrorMessage ??= Resources.DisplayMessages.InvalidControllerUrl;
                OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
            }
            else
            {
                OnInitializeSetupResult?.Invoke("No profiles configured.");
            }
            return;
        }

        Debug.Log.Info("Found stored default profile(s).");

        // Stored profile found. Migration is needed.
        WillMigrate = true;

        List<Profile> profiles = new List<Profile>();

        // Each URL is tried independently. A failure records its message and moves on, so when
        // several fail, only the last message is kept and reported.
        foreach (string controllerUrl in controllerUrls)
        {
            try
            {
                Profile profile = CreateProfile(controllerUrl);
                profiles.Add(profile);
            }
            catch (ErrorMessageException error)
            {
                _currentSetup.ErrorMessage = error.ErrorMessage.Message;
            }
            catch (Exception e)
            {
                _currentSetup.ErrorMessage = e.Message;
            }
        }

        if (profiles.Count > 0)
        {
            _currentSetup.Preload(); // Only called when there is a new stored setup to work with.

            // Setup is best done without triggering events.
            Profile currentProfile = profiles.Find(profile => profile.ExtractedId == _settingsManager.Profile) ?? profiles.Last();
            _currentSetup.SetProfile(currentProfile);
        }

        OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
    }

    /// <summary>
    /// Returns false for a URL that fails validation against the Collectives currently controlling
    /// profiles, and leaves the user-facing reason in the setup's error message for InitializeSetup
    /// to report.
    /// </summary>
    private bool CheckProfile(string url)
    {
        try
        {
            UrlConfigContract config;
            UrlFormatter.ValidateControllerUrl(url, _settingsManager.ProfilesControlledByAdminCollectives, out config);
        }
        catch (UrlException urlException)
        {
            if (urlException.UserFriendlyError == Resources.DisplayMessages.ProfilesControlledByAdmin)
            {
                Log.Warn("Stored profile cannot be applied because the Collective's Client profile configuration still has control. Please use the configurator tool to re-claim control.");
            }
            else
            {
                Log.Warn(urlException.Message);
            }
            _currentSetup.ErrorMessage = urlException.UserFriendlyError;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Hands back the awaiter of a task that has not started; awaiting it waits until Process runs
    /// the approval.
    /// </summary>
    public TaskAwaiter AcceptUserApprovalAsync()
    {
        Task task = new Task(() =>
        {
            _currentSetup.AcceptUserApproval();
        });

        _taskProcessingQueue.Enqueue(task);

        return task.GetAwaiter();
    }

    public Profile FindProfile(Uri controllerUrl, string identityProviderName)
    {
        return _currentSetup.FindProfile(controllerUrl, identityProviderName);
    }

    public IList<Profile> ListProfiles()
    {
        return _currentSetup.FetchAllProfiles();
    }

    /// <summary>
    /// Whether creation fails or succeeds, the outcome only reaches the caller through the returned
    /// awaiter once Process has run the task. Exceptions thrown inside the task fault it rather
    /// than escaping Process.
    /// </summary>
    public TaskAwaiter<Profile> CreateNewProfileAsync(string url)
    {
        OnSetupWillBeUpdated?.Invoke();

        Task<Profile> task = new Task<Profile>(() =>
        {
            Profile profile = CreateProfile(url);
            _currentSetup.SetProfile(profile);
            _currentSetup.SynchronizeProfile(profile);

            return profile;
        });

        _taskProcessingQueue.Enqueue(task);

        return task.GetAwaiter();
    }

    /// <summary>
    /// Validates the URL, asks the controller for its identity provider and certificate, then
    /// stores and returns the new profile. Runs synchronously, either inside a queued task or
    /// during InitializeSetup.
    /// </summary>
    private Profile CreateProfile(string url)
    {
        Log.Info("Creating a profile.");

        try
        {
            // Collectives that already configure existing profiles are passed to URL validation,
            // so it can refuse URLs for profiles those Collectives control.
            List<string> newCollectivesControlled = _currentSetup.FetchAllProfiles()
            .Select(x => x.ConfiguringCollective)

            /* If a profile is not controlled so it has no configuring collective we don't want to add the null or empty value
               into the "all profile controlled by collective" list.
            */
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct()
            .ToList();
            Uri controllerUri = UrlFormatter.ValidateControllerUrl(url, newCollectivesControlled, out UrlConfigContract urlConfig);

            ControllerUrl controllerUrl = new ControllerUrl(controllerUri, urlConfig.Spa);

            using IControllerLoginApi controllerLoginApi = _controllerLoginApiFactory();

            // Request Controller config etc.
            controllerLoginApi.InitializeController(
                controllerUrl,
                urlConfig.CaFingerprint,
                urlConfig.IdentityProviderName,
                urlConfig.NextCaFingerprint,
                out IdentityProvider identityProvider,
                out string controllerCertificate,
                out string newCertificateFingerprint
            );

            // Without a configured name, a profile for host example.org with identity provider
            // "idp" is named "example.org-idp".
            string profileName = urlConfig.ProfileName ?? $"{controllerUri.Host}-{identityProvider.Name}";
            // A fingerprint returned by the controller takes precedence over the configured one,
            // so the stored profile tracks the controller's current certificate.
            Profile profile = new Profile(profileName, controllerUrl, newCertificateFingerprint ?? urlConfig.CaFingerprint, identityProvider, 0, null, null);

            _currentSetup.StoreProfile(profile, controllerCertificate);
            // A successful creation returns the headless retry schedule to its initial state.
            _headlessRetryTimer.Reset();

            return profile;
        }
        catch (UrlException urlException)
        {
            Debug.Log.Info(urlException.Message);
            // URL problems are turned into ErrorMessageException carrying the user-facing text.
            // All other exceptions are rethrown unchanged.
            throw new ErrorMessageException(urlException.UserFriendlyError);
        }
        catch (Exception e)
        {
            Debug.Log.Warn($"Failed to create profile: {e.Message}");
            throw;
        }
    }

    /// <summary>
    /// The returned task is unstarted; it completes only when Process runs it.
    /// </summary>
    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        Task task = new Task(ApplyProfileConfigurationsFromDisk);
        _taskProcessingQueue.Enqueue(task);

        OnSetupWillBeUpdated?.Invoke();

        return task;
    }

    /// <summary>
    /// Configurations are read and deleted from disk in one call, so a collective whose
    /// configuration fails to apply is logged and not retried from disk.
    /// </summary>
    private void ApplyProfileConfigurationsFromDisk()
    {
        foreach ((ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, List<Controller.Contracts.ProfileContract> profileContracts) in _currentSetup.GetAndDeleteProfileConfigurations())
        {
            try
            {
                ApplyProfileConfiguration(profileContracts.ToProfileConfigurations(), configuringCollectiveIdentifier);
            }
            catch (Exception e)
            {
                Debug.Log.Error($"Failed to apply profile configuration: {e.Message}");
            }
        }
    }


    /// <summary>
    /// Decides what to do with a configuration received from a Collective. It returns true only
    /// when changes were stored for later and the configuration is not silent, i.e. the caller
    /// should ask the user to approve them.
    /// </summary>
    public bool HandleProfileConfiguration(Controller.Contracts.ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        /*
         * HandleProfileConfiguration can be run twice in the scenario that a Collective's configuration is ignored by the end-user,
         * and they later start another session with the sync button.
        */
        if (!profileSettings.ControlledByAdmin)
        {
            // A Collective that gives up control is removed from both the profiles and the
            // settings list, so its profiles are treated as user-owned afterwards.
            _currentSetup.RemoveConfiguringCollectiveForCaFingerprint(configuringCollectiveIdentifier.CaFingerprint);
            _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives.RemoveIfPresent(configuringCollectiveIdentifier.CaFingerprint);
            return false;
        }

        List<ProfileConfiguration> profileConfigurations = profileSettings.Profiles.ToProfileConfigurations();
        List<Profile> existingProfiles = _currentSetup.Profiles;
        try
        {
            // Any difference triggers application: profiles to add, update or remove, or profiles
            // the user added or changed for this Collective.
            if (profileConfigurations.SelectNewProfiles(existingProfiles).Any() ||
                profileConfigurations.SelectProfilesToBeUpdated(existingProfiles, configuringCollectiveIdentifier.CaFingerprint).Any() ||
                existingProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier).Any() ||
                existingProfiles.SelectRemovedProfiles(profileConfigurations, configuringCollectiveIdentifier.CaFingerprint).Any())
            {
                if (applyProfilesDirectly)
                {
                    // The returned task is not kept. The changes apply on the next Process call
                    // and the method falls through to return false.
                    ApplyProfileConfigurationAsync(profileConfigurations, configuringCollectiveIdentifier);
                }
                else
                {
                    _currentSetup.StoreProfileConfiguration(configuringCollectiveIdentifier, profileSettings.Profiles);
                    return profileSettings.Silent == false;
                }
            }
            else // No new, removed or modified profiles to apply.
            {
                // Nothing differs, so any configuration still stored from an earlier, ignored
                // session is dropped.
                _currentSetup.DeleteProfileConfigurations();
            }
        }
        catch (ArgumentException e)
        {
            Debug.Log.Error($"Failed to receive profile configuration: {e.Message}");
        }
        return false;
    }

    private Task ApplyProfileConfigurationAsync(List<ProfileConfiguration> configuredProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        OnSetupWillBeUpdated?.Invoke();

        Task task = new Task(() =>
        {
            ApplyProfileConfiguration(configuredProfiles, configuringCollectiveIdentifier);
        });

        _taskProcessingQueue.Enqueue(task);

        return task;
    }

    /// <summary>
    /// Marks the Collective as controlling and reconciles the existing profiles against its list.
    /// Profiles flagged as added by the user are sorted into removal, update or new initialization.
    /// New profiles contact their controller synchronously, so an exception there stops the
    /// remaining steps.
    /// </summary>
    private void ApplyProfileConfiguration(List<ProfileConfiguration> configuredProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        Log.Info("Applying profile configuration from collective");
        _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives.AddIfNotPresent(configuringCollectiveIdentifier.CaFingerprint);

        List<Profile> existingProfiles = _currentSetup.FetchAllProfiles().ToList();
        List<Profile> modifiedProfiles = new List<Profile>();
        List<ProfileConfiguration> newProfiles = new List<ProfileConfiguration>();

        IEnumerable<ProfileConfiguration> newProfilesList = configuredProfiles.SelectNewProfiles(existingProfiles);
        IEnumerable<Profile> modifiedProfilesList = configuredProfiles.SelectProfilesToBeUpdated(existingProfiles, configuringCollectiveIdentifier.CaFingerprint);
        IEnumerable<Profile> userTouchedProfilesList = existingProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier);
        List<Profile> removedProfiles = existingProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).ToList();

        newProfiles.AddRange(newProfilesList);
        modifiedProfiles.AddRange(modifiedProfilesList);

        foreach (Profile profile in userTouchedProfilesList)
        {
            // User modification, either new IDP or just ClientSettings
            ProfileConfiguration? matchingProfileConfiguration = configuredProfiles.FirstOrDefault(configuredProfile => configuredProfile.IsSameProfileAs(profile));

            // The Collective's list has no matching entry, so the user's profile is removed.
            if (matchingProfileConfiguration is null)
            {
                // User added profile but Collective did not yet push config
                removedProfiles.Add(profile);
            }
            else
            {
                // With the same identity provider, the Collective's settings replace the user's
                // while the existing provider object is kept. A different provider means the
                // profile must be initialized again against the controller.
                if (profile.IdentityProvider.Name.Equals(matchingProfileConfiguration.IdentityProviderName, StringComparison.InvariantCultureIgnoreCase))
                {
                    modifiedProfiles.Add(new Profile(matchingProfileConfiguration, profile.IdentityProvider, configuringCollectiveIdentifier.CaFingerprint));
                }
                else
                {
                    newProfiles.Add(matchingProfileConfiguration);
                }
            }
        }

        foreach (ProfileConfiguration profile in newProfiles)
        {
            Log.Info($"Initializing new {profile.ToLogString()}.");
            InitializeAndStoreProfile(profile, configuringCollectiveIdentifier.CaFingerprint);
        }

        foreach (Profile profile in removedProfiles)
        {
            Log.Info($"Adding {profile.ToLogString()} to remove queue.");
            // Removal is queued rather than done here; when this runs inside Process, the removals
            // execute later in the same drain.
            RemoveProfileAsync(profile);
        }

        foreach (Profile profile in modifiedProfiles)
        {
            Log.Info($"Updating {profile.ToLogString()}.");
            // A null certificate is passed because updates reuse the certificate already stored
            // for the profile.
            _currentSetup.StoreProfile(profile, null);
        }


        _currentSetup.Preload();
        // Discards any stored configuration, since its changes have just been applied.
        _currentSetup.GetAndDeleteProfileConfigurations();
    }

    /// <summary>
    /// The last parameter carries the Collective's CA fingerprint, which is stored on the new
    /// profile as its configuring Collective.
    /// </summary>
    private void InitializeAndStoreProfile(ProfileConfiguration profile, string configuringCollectiveIdentifier)
    {
        // We use the nextCaFingerprint if exists when we are downloading a new profile configuration.
        const string nextCaFingerprint = null;
        using IControllerLoginApi controllerLoginApi = _controllerLoginApiFactory();

        controllerLoginApi.InitializeController(
            profile.ControllerUrl,
            profile.CaFingerprint,
            profile.IdentityProviderName,
            nextCaFingerprint,
            out IdentityProvider identityProvider,
            out string controllerCertificate,
            out string _
        );

        _currentSetup.StoreProfile(new Profile(profile, identityProvider, configuringCollectiveIdentifier), controllerCertificate);
    }

    public void SetProfileAsync(string profileId)
    {
        OnSetupWillBeUpdated?.Invoke();

        Task task = new Task(() =>
        {
            // The check runs when the task executes, not when it is queued, so it compares against
            // whatever earlier queued tasks selected.
            if (_currentSetup.SelectedProfile?.ExtractedId == profileId)
            {
                Debug.Log.Info("Ignoring profile change to the same profile.");
                return;
            }
            _currentSetup.SetProfile(profileId);
        });

        _taskProcessingQueue.Enqueue(task);
    }

    public void RefreshSelectedProfileAsync()
    {
        // Refreshing is skipped unless a selected profile with an id and a grouping exists.
        if (_currentSetup.SelectedProfile?.ExtractedId == null ||
            _currentSetup.SelectedProfile.Grouping == null)
        {
            return;
        }

        OnSetupWillBeUpdated?.Invoke();

        Task task = new Task(() =>
        {
            // Rechecked inside the task because queued work may have cleared the selection before
            // this task runs.
            if (_currentSetup.SelectedProfile == null)
            {
                throw new NoNullAllowedException("SelectedProfile is null");
            }
            _currentSetup.SetProfile(_currentSetup.SelectedProfile.ExtractedId);
        });

        _taskProcessingQueue.Enqueue(task);
    }

    public bool ShouldTryReconnectOnTokenRenewal()
    {
        // Uses the most recent unavailability among the current profile's sessions. If it was at
        // 10:00 and it is now 10:07, 7 minutes exceeds 5 and the result is true.
        DateTimeOffset unavailableAt = _currentSetup.GetSessionsForCurrentProfile().Max(s => s.UnavailableAt);
        return (DateTimeOffset.Now - unavailableAt).TotalMinutes > 5;
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        _currentSetup.ResetAllUnavailableAtForCurrentProfileGroup();
    }

    public void RemoveProfileAsync(Profile profile)
    {
        OnSetupWillBeUpdated?.Invoke();

        Task task = new Task(() =>
        {
            _currentSetup.RemoveProfile(profile);
        });

        _taskProcessingQueue.Enqueue(task);
    }

    /// <summary>
    /// Runs all queued work, or in headless mode queues another retrieval once the retry timer
    /// expires. It returns true only when nothing is queued and the setup reports Created.
    /// </summary>
    public bool Process(Time currentTime)
    {
        if (!_taskProcessingQueue.IsEmpty)
        {
            while (_taskProcessingQueue.TryDequeue(out Task task))
            {
                // An exception inside the task is captured in the task instead of being thrown
                // here, so later tasks still run and OnSetupUpdated still fires.
                task.RunSynchronously();
                OnSetupUpdated?.Invoke();
            }
        }
        else if (_settingsManager.IsService || _settingsManager.IsWeb)
        {
            if (!_headlessRetryTimer.HasTimedOut(currentTime))
            {
                // Returning early here skips clearing the Loading flag below until the timer
                // expires.
                return false;
            }
            // The retrieval queued here runs on the next Process call, because the queue was found
            // empty above.
            RetrieveSetupAsync();
        }

        if (_taskProcessingQueue.IsEmpty && _currentSetup.Loading)
        {
            _currentSetup.Loading = false;
            OnSetupUpdated?.Invoke();
        }
        return _taskProcessingQueue.IsEmpty && _currentSetup.Created;
    }

    public void ReloadProfilesForWebAsync()
    {
        // Ignored while a load is in progress.
        if (_currentSetup.Loading)
        {
            return;
        }

        // Pending tasks are discarded without running, so the reload starts from a clean queue.
        _taskProcessingQueue.Clear();
        OnSetupWillBeUpdated?.Invoke();

        Task task = new Task(() =>
        {
            Log.Info("Reloading profiles.");
            _currentSetup.ReloadProfilesForWeb();
            // Re-queues the full retrieval so the reloaded profiles go through selection again
            // within the same Process drain.
            RetrieveSetupAsync();
        });
        _taskProcessingQueue.Enqueue(task);
    }
}
