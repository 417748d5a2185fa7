using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates the login logic of one session, each time the session goes back to logging in. Stored
/// credentials are kept under the session's profile id.
/// </summary>
public class LoginLogicFactory
{
    private readonly IActionCenterSession _actionCenter;
    private readonly IControllerLoginApi _controllerLoginApi;
    private readonly ISecureStorage _secureStorage;
    private readonly AppSettings _appSettings;
    private readonly string _profileId;

    public LoginLogicFactory(IActionCenterSession actionCenter, IControllerLoginApi controllerLoginApi,
        ISecureStorage secureStorage, AppSettings appSettings, string profileId)
    {
        _actionCenter = actionCenter;
        _controllerLoginApi = controllerLoginApi;
        _secureStorage = secureStorage;
        _appSettings = appSettings;
        _profileId = profileId;
    }

    public LoginLogic Create(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso) =>
        new(loginData, shouldAutoLogin, isSso, _actionCenter, _controllerLoginApi, _secureStorage, _appSettings,
            _profileId);
}
