using System.Text.Json;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing;

/// <summary>
/// Pushes the StatusProvider's state and links to one live app. The StatusProvider outlives every
/// live app, so Dispose unsubscribes.
/// </summary>
public class EmpowerOutgoingContractLogic : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly EmpowerContractSender _contractSender;
    /// <summary>
    /// Compared against a SAML link's target instance, so links aimed at another live app are
    /// dropped.
    /// </summary>
    private readonly Guid _currentClientInstanceId;

    public EmpowerOutgoingContractLogic(StatusProvider statusProvider, EmpowerContractSender contractSender,
        Guid currentClientInstanceId)
    {
        _statusProvider = statusProvider;
        _contractSender = contractSender;
        _currentClientInstanceId = currentClientInstanceId;

        // Both events rebuild and send the whole model; there is no partial update.
        _statusProvider.OnSendCurrentState += SendSetModel;
        _statusProvider.OnWebStatusUpdated += SendSetModel;
        _statusProvider.OnSendStoredSettings += SendStoredSettings;
        _statusProvider.OnSendWeblink += SendWeblink;
        _statusProvider.OnSendSamlLink += SendSamlLink;
    }

    public void Dispose()
    {
        // Must undo every subscription made in the constructor; one left behind keeps this object
        // reachable from the longer-lived StatusProvider and still sending.
        _statusProvider.OnSendCurrentState -= SendSetModel;
        _statusProvider.OnWebStatusUpdated -= SendSetModel;
        _statusProvider.OnSendStoredSettings -= SendStoredSettings;
        _statusProvider.OnSendWeblink -= SendWeblink;
        _statusProvider.OnSendSamlLink -= SendSamlLink;
    }

    private void SendSetModel()
    {
        try
        {
            _contractSender.SendSetModel(CreateSetModel());
        }
        catch (Exception e)
        {
            // The model is read while the business logic may change it; the next change sends it
            // again.
            Log.Warn($"Could not send the model to the UI: {e.Message}");
        }
    }

    /// <summary>
    /// The blob goes out as received; it is never read or changed here.
    /// </summary>
    private void SendStoredSettings(string secureStorageBlob) =>
        _contractSender.SendStoredSettings(new StoredSettingsContract { StoredSettingsBlob = secureStorageBlob });

    private void SendWeblink(string url) =>
        _contractSender.SendWeblink(new WeblinkContract { Url = url });

    /// <summary>
    /// A link for another live app is not sent; a link for no particular one is.
    /// </summary>
    private void SendSamlLink(string url, Guid? liveAppInstance)
    {
        // Worked cases: a null instance is sent, this instance's id is sent, and any other id
        // returns without sending.
        if (liveAppInstance != null && liveAppInstance != _currentClientInstanceId)
        {
            return;
        }

        _contractSender.SendSamlLink(new WeblinkContract { Url = url });
    }

    private SetModelContract CreateSetModel()
    {
        var appSettings = _statusProvider.AppSettings;
        var setup = appSettings.Setup;
        var sessionDetails = _statusProvider.SessionDetailsHandler.SessionDetails;
        // Fetched once and used for both the login model and the action list below.
        var pendingActions = _statusProvider.GetPendingConsumerActions();

        // Status values go out as their ToString() text. ControlledByAdmin is true whenever a
        // profile has a non-empty ConfiguringCollective. ProfileSwitching is null when there has
        // been no profile switch. Actions lists only UserAction items, and IsDownloading is true
        // only for a NewClientUpdateAction that is downloading.
        return new SetModelContract
        {
            ConnectionStatus = _statusProvider.ConnectionStatus.ToString(),
            Suspended = _statusProvider.Suspended,
            Loading = setup.Loading,
            SetupError = setup.ErrorMessage,
            Profiles = setup.FetchAllProfiles().Select(profile => new ProfileModelContract
            {
                Id = profile.ExtractedId,
                Name = profile.Name,
                ControllerUrl = profile.ControllerUrl.ToString(),
                IdentityProvider = profile.IdentityProvider.Name,
                Grouping = profile.Grouping,
                ControlledByAdmin = !string.IsNullOrEmpty(profile.ConfiguringCollective)
            }).ToList(),
            SelectedProfile = setup.SelectedProfile?.ExtractedId,
            ProfileSelectionOngoing = _statusProvider.ProfileSelectionOngoing,
            ProfileSwitching = appSettings.LastProfileSwitch?.SwitchingStatus.ToString(),
            AutoStart = appSettings.AutoStart,
            AutoSaml = appSettings.AutoSaml,
            KeepCredentials = appSettings.KeepCredentials,
            PinCaching = appSettings.PinCaching,
            NoIntroMessage = appSettings.NoIntroMessage,
            ClientType = appSettings.ClientType.ToString(),
            ShouldAutoLogin = _statusProvider.ShouldAutoLogin,
            Username = sessionDetails.Username,
            PortalBannerShown = sessionDetails.PortalBannerShown,
            Sites = sessionDetails.Sites.Select(site => new SiteModelContract
            {
                Name = site.Name,
                Description = site.Description,
                EntitlementCount = site.EntitlementCount,
                State = site.State
            }).ToList(),
            Apps = _statusProvider.AppShortcutStore.Apps.Select(app => new AppShortcutModelContract
            {
                Id = app.Id,
                DisplayName = app.DisplayName
            }).ToList(),
            Login = CreateLoginModel(pendingActions.FindFirstLoginAction()),
            Actions = pendingActions.OfType<UserAction>().Select(action => new UserActionModelContract
            {
                Id = action.Id,
                Type = action.Type,
                Title = action.Title,
                Message = action.Message,
                Active = action.Active,
                Dismissable = action.Dismissable,
                ErrorMessage = action.ErrorMessage?.Message,
                Otp = OtpModelContract.From(action),
                IsDownloading = action is NewClientUpdateAction { IsDownloading: true }
            }).ToList(),
            ClientSettings = UiControllerSettingsContract.FromControllerSettings(_statusProvider.ClientSettings),
            HelpUrl = _statusProvider.HelpUrl
        };
    }

    /// <summary>
    /// With no pending login action, Login in the model is null, not an empty object.
    /// </summary>
    private static LoginModelContract? CreateLoginModel(LoginAction? loginAction)
    {
        if (loginAction == null)
        {
            return null;
        }

        // Null for other login types, whose AutoLoginOngoing and RememberMe then report false.
        var authenticationAction = loginAction as AuthenticationLoginAction;
        // Type is the class name with every "Action" removed, then camel-cased:
        // CertificateLoginAction becomes "certificateLogin". ErrorCode is 0 when there is no
        // error, and Certificates stays null unless the action is a CertificateLoginAction.
        return new LoginModelContract
        {
            Type = JsonNamingPolicy.CamelCase.ConvertName(loginAction.GetType().Name.Replace("Action", "")),
            Authenticating = loginAction.Authenticating,
            AutoLoginOngoing = authenticationAction?.AutoLoginOngoing ?? false,
            RememberMe = authenticationAction?.RememberMe ?? false,
            ErrorMessage = loginAction.ErrorMessage?.Message,
            ErrorCode = loginAction.ErrorMessage?.Code ?? 0,
            Certificates = (loginAction as CertificateLoginAction)?.Certificates?.Select(certificate => certificate.Id).ToList(),
            ShowPinUi = (loginAction as CertificateLoginAction)?.ShowPinUi ?? false,
            Otp = OtpModelContract.From(loginAction)
        };
    }
}
