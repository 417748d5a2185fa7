using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Second-factor prompt during a session (code, push or FIDO2); push polling and the FIDO2
/// ceremony run in the background until the prompt is answered or removed. It answers a gateway's
/// remedy (RemedyProperties) or a renewal that asks for the second factor again (Renewal).
/// </summary>
public class OtpAction : UserAction
{
    public OtpAction(string id, string? message, string? groupId = null) : base(id, message, null, groupId)
    {
    }

    public CancellationTokenSource TaskCancellation { get; } = new();

    public override string Type => "otp";

    public RemedyProperties? RemedyProperties { get; init; }

    public RenewalMfaConsumable? Renewal { get; init; }

    /// <summary>
    /// What the controller asked for; a new one comes with each try of a single-use challenge.
    /// </summary>
    public IOtpSeed? Seed { get; set; }

    /// <summary>
    /// The RADIUS challenge's text, when the seed brings one.
    /// </summary>
    public string? ChallengeMessage => (Seed as RadiusChallenge)?.ResponseMessage;

    public bool Push => Seed is PushOtp;

    public bool FIDO2 => Seed is FIDO2Otp;

    public bool FIDO2PinRequired { get; set; }

    public bool WaitingPush { get; set; }

    /// <summary>
    /// The code, or the security key's answer.
    /// </summary>
    public string? Otp { get; set; }

    public string? Fido2Pin { get; set; }

    public void StopTask() => TaskCancellation.Cancel();
}
