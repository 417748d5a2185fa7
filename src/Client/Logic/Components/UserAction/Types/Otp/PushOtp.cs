namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A push notification to approve on the user's phone; SendPassword sends the password as the
/// OTP.
/// </summary>
public class PushOtp : IOtpSeed
{
    public PushOtp(bool sendPassword, int timeout)
    {
        SendPassword = sendPassword;
        Timeout = timeout;
    }

    public bool SendPassword { get; }

    public int Timeout { get; }

    public OnBoardingInitType InitType { get; init; }

    public string? InputType => null;

    public bool OnBoardingAllowed { get; set; }

    public string? OnBoardingUsername { get; set; }
}
