using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// One session's sign-in target, reused across logins, and the items (message of the day,
/// password warning, update) to show once signed in.
/// </summary>
public class LoginData
{
    public ControllerUrl ControllerUrl { get; init; }

    public IdentityProvider IdentityProvider { get; init; }

    public IOtpSeed? OnBoardingOtpSeed { get; set; }

    public List<IConsumable> Consumables { get; } = new();

    /// <summary>
    /// The administrator's keep-me-signed-in policy from the last session; null when not set.
    /// </summary>
    public Toggle? ForceKeepMeSignedIn { get; set; }
}
