namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// Where the username for a push on-boarding comes from: the one entered, or a lookup at the
/// controller.
/// </summary>
public enum OnBoardingInitType
{
    InUsername,
    LookupUsername
}
