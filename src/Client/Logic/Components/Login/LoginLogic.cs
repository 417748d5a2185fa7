using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Signs one session in: posts the login prompt for the profile's identity provider (or logs in
/// automatically), and on submission obtains the claims token, the entitlement tokens and the VPN
/// certificate through the controller login API.
/// </summary>
public class LoginLogic : IDisposable
{
    private readonly LoginData _loginData;
    private readonly Func<bool> _shouldAutoLogin;
    private readonly bool _isSso;
    private readonly IActionCenterSession _actionCenter;
    private readonly IControllerLoginApi _controllerLoginApi;

    public LoginLogic(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso, IActionCenterSession actionCenter,
        IControllerLoginApi controllerLoginApi)
    {
        _loginData = loginData;
        _shouldAutoLogin = shouldAutoLogin;
        _isSso = isSso;
        _actionCenter = actionCenter;
        _controllerLoginApi = controllerLoginApi;
    }

    /// <summary>
    /// True once signed in. The logout error is shown on the login prompt; after a
    /// credential-removing logout stored credentials are not used.
    /// </summary>
    public Task<bool> ProcessAsync(ErrorMessage? logoutErrorMessage, bool credentialsRemoved, Time currentTime) =>
        throw new NotImplementedException("[sign-in]");

    /// <summary>
    /// Withdraws the login prompts this session posted.
    /// </summary>
    public void Dispose()
    {
        foreach (var action in _actionCenter.GetPendingConsumerActions().OfType<LoginAction>())
        {
            _actionCenter.RemoveRequest(action, true);
        }
    }
}
