/*
 * Maps each app setting to one key of settings.json, named after the property, through a
 * JsonFileStore, so each read goes to the file and each change is written at once. A missing key
 * reads as the type's default, apart from the timeout settings and the admin-controlled profile
 * list, which fall back to empty values.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;

namespace Host;

/// <summary>
/// The app settings in settings.json of the data folder.
/// </summary>
public class FileSettingsManager : ISettingsManager
{
    /// <summary>
    /// Public so that FileConfiguratorManager opens the same file; its keys must stay equal to the
    /// nameof strings used here.
    /// </summary>
    public const string FileName = "settings.json";

    private readonly JsonFileStore _store;

    public FileSettingsManager(string dataFolder)
    {
        _store = new JsonFileStore(dataFolder, FileName);
    }

    /// <summary>
    /// A missing entry gives new default timeout settings rather than null.
    /// </summary>
    public TimeoutSettings TimeoutSettings => _store.Get<TimeoutSettings>(nameof(TimeoutSettings)) ?? new TimeoutSettings();

    public Uri? ControllerUrl
    {
        // FileConfiguratorManager reads and removes this same key through
        // nameof(ISettingsManager.ControllerUrl), so both names have to match.
        get => _store.Get<Uri>(nameof(ControllerUrl));
        set => _store.Set(nameof(ControllerUrl), value);
    }

    public string? ScriptsPath => _store.Get<string>(nameof(ScriptsPath));

    public bool AutoStart
    {
        // A missing boolean entry reads as false, and the same holds for every boolean setting
        // below.
        get => _store.Get<bool>(nameof(AutoStart));
        set => _store.Set(nameof(AutoStart), value);
    }

    public bool AutoSaml
    {
        get => _store.Get<bool>(nameof(AutoSaml));
        set => _store.Set(nameof(AutoSaml), value);
    }

    public List<string>? DefaultProfiles
    {
        get => _store.Get<List<string>>(nameof(DefaultProfiles));
        set => _store.Set(nameof(DefaultProfiles), value);
    }

    public bool KeepCredentials
    {
        get => _store.Get<bool>(nameof(KeepCredentials));
        set => _store.Set(nameof(KeepCredentials), value);
    }

    public bool PinCaching
    {
        get => _store.Get<bool>(nameof(PinCaching));
        set => _store.Set(nameof(PinCaching), value);
    }

    public string? ManagedAppConfig
    {
        get => _store.Get<string>(nameof(ManagedAppConfig));
        set => _store.Set(nameof(ManagedAppConfig), value);
    }

    public bool HasPendingVersionUpdate
    {
        get => _store.Get<bool>(nameof(HasPendingVersionUpdate));
        set => _store.Set(nameof(HasPendingVersionUpdate), value);
    }

    public bool HasUserApproval
    {
        get => _store.Get<bool>(nameof(HasUserApproval));
        set => _store.Set(nameof(HasUserApproval), value);
    }

    public UiControllerSettingsContract? UiControllerSettings
    {
        get => _store.Get<UiControllerSettingsContract>(nameof(UiControllerSettings));
        set => _store.Set(nameof(UiControllerSettings), value);
    }

    public bool NoIntroMessage
    {
        get => _store.Get<bool>(nameof(NoIntroMessage));
        set => _store.Set(nameof(NoIntroMessage), value);
    }

    public string? Profile
    {
        get => _store.Get<string>(nameof(Profile));
        set => _store.Set(nameof(Profile), value);
    }

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        // A missing list reads as an empty list rather than null.
        get => _store.Get<List<string>>(nameof(ProfilesControlledByAdminCollectives)) ?? new List<string>();
        // Copied into a List so it is stored as a plain JSON array whatever list type the caller
        // passes.
        set => _store.Set(nameof(ProfilesControlledByAdminCollectives), value.ToList());
    }

    public string? ConfirmedMessageOfTheDay
    {
        get => _store.Get<string>(nameof(ConfirmedMessageOfTheDay));
        set => _store.Set(nameof(ConfirmedMessageOfTheDay), value);
    }

    /// <summary>
    /// Clear writes an empty object, dropping every setting at once.
    /// </summary>
    public void Wipe() => _store.Clear();
}
