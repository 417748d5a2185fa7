namespace Shared.Base.Exceptions;

/// <summary>
/// The gateway has no session for this client; a new login is needed.
/// </summary>
public class SessionNotFoundException : Exception
{
    public SessionNotFoundException() : base("Session not found.")
    {
    }
}
