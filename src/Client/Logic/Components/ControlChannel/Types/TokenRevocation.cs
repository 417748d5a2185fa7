namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The token with this id was revoked and stops working in TimeLeft seconds.
/// </summary>
public class TokenRevocation
{
    public string Id { get; }
    public string Reason { get; }
    public int TimeLeft { get; }

    public TokenRevocation(string id, string reason, int timeLeft)
    {
        Id = id;
        Reason = reason;
        TimeLeft = timeLeft;
    }
}
