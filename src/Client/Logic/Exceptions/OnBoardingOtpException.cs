namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The controller wants a one-time password before it on-boards this device.
/// </summary>
public class OnBoardingOtpException : Exception
{
    public OnBoardingOtpException() : base("On-boarding requires a one-time password.")
    {
    }

    public string? OtpMessage { get; set; }

    public string? Username { get; set; }
}
