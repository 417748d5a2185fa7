namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A security-key request; Challenge is the JSON the key has to sign.
/// </summary>
public class FIDO2Otp : IOtpSeed
{
    public FIDO2Otp(string? challenge, bool isRegistrationFlow)
    {
        Challenge = challenge;
        IsRegistrationFlow = isRegistrationFlow;
    }

    public string? Challenge { get; }

    public bool IsRegistrationFlow { get; }

    public string? InputType => null;

    public bool OnBoardingAllowed { get; set; }

    public string? OnBoardingUsername { get; set; }
}
