namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The gateway dropped the client's session.
/// </summary>
public class SessionRemoved
{
    public string Reason { get; }

    public SessionRemoved(string reason)
    {
        Reason = reason;
    }
}
