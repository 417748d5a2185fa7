namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// What the controller answered to an OTP initialization: which second factor to ask for and the
/// data to show for it.
/// </summary>
public interface IOtpSeed
{
    bool OnBoardingAllowed { get; set; }

    string? OnBoardingUsername { get; }

    /// <summary>
    /// Input the UI should offer (for example digits), when the seed names one.
    /// </summary>
    string? InputType { get; }
}
