using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class AuthenticationLoginAction: LoginAction, IAuthenticationsAction {
    /// <summary>
    /// Decides if we should remember the user credentials.
    /// </summary>
    public bool RememberMe { get; set; } = false;
    
    /// <summary>
    /// Decides if the stored user credentials will be used for login.
    /// </summary>
    public bool UseStoredCredentials { get; set; }
    
    /// <summary>
    /// Should only be set from Shared.Controller.Logic.Sessions.LoginSessionLogic.Setup.cs
    /// Otherwise the login window will be disabled forever 
    /// </summary>
    public bool AutoLoginOngoing { get; set; }
}
