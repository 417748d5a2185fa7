namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Second-factor prompt during a session (code, push or FIDO2); push polling and the FIDO2
/// ceremony run in the background until the prompt is answered or removed.
/// </summary>
public class OtpAction : UserAction
{
    public OtpAction(string id, string? message, string? groupId = null) : base(id, message, null, groupId)
    {
    }

    public CancellationTokenSource TaskCancellation { get; } = new();

    public override string Type => "otp";

    public void StopTask() => TaskCancellation.Cancel();
}
