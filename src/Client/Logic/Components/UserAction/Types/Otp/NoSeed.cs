namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The user already has a second factor; only the code is asked for.
/// </summary>
public class NoSeed : IOtpSeed
{
    public NoSeed(string? inputType)
    {
        InputType = inputType;
    }

    public string? InputType { get; }

    public bool OnBoardingAllowed { get; set; }

    public string? OnBoardingUsername { get; set; }
}
