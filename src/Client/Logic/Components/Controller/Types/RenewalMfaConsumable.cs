using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Asks for a second factor while tokens are renewed. The callbacks report a new claims token,
/// an expired authentication, a sign-out or a failover to another collective.
/// </summary>
public class RenewalMfaConsumable : IConsumable
{
    public RenewalMfaConsumable(string? otpMessage, Action<PostAuthenticationResponse> onNewClaimsToken,
        Action onAuthenticationExpired, Action onLogout, Action onCollectiveFailover)
    {
        OtpMessage = otpMessage;
        OnNewClaimsToken = onNewClaimsToken;
        OnAuthenticationExpired = onAuthenticationExpired;
        OnLogout = onLogout;
        OnCollectiveFailover = onCollectiveFailover;
    }

    public string? OtpMessage { get; }

    public Action<PostAuthenticationResponse> OnNewClaimsToken { get; }

    public Action OnAuthenticationExpired { get; }

    public Action OnLogout { get; }

    public Action OnCollectiveFailover { get; }
}
