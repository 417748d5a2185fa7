namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A RADIUS challenge: the message to show and the state to send back with the answer.
/// </summary>
public class RadiusChallenge : IOtpSeed
{
    public RadiusChallenge(string? responseMessage, string? state, int timeout, string? inputType)
    {
        ResponseMessage = responseMessage;
        State = state;
        Timeout = timeout;
        InputType = inputType;
    }

    public string? ResponseMessage { get; }

    public string? State { get; }

    public int Timeout { get; }

    public string? InputType { get; }

    public bool OnBoardingAllowed { get; set; }

    public string? OnBoardingUsername { get; set; }
}
