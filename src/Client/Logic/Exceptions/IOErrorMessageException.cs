namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A connection failure whose message is shown to the user.
/// </summary>
public class IOErrorMessageException : ErrorMessageException
{
    public IOErrorMessageException(string message) : base(message)
    {
    }
}
