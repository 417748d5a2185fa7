using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates the login logic of one session, each time the session goes back to logging in.
/// </summary>
public class LoginLogicFactory
{
    private readonly IActionCenterSession _actionCenter;
    private readonly IControllerLoginApi _controllerLoginApi;

    public LoginLogicFactory(IActionCenterSession actionCenter, IControllerLoginApi controllerLoginApi)
    {
        _actionCenter = actionCenter;
        _controllerLoginApi = controllerLoginApi;
    }

    public LoginLogic Create(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso) =>
        new(loginData, shouldAutoLogin, isSso, _actionCenter, _controllerLoginApi);
}
