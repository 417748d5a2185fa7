using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A failure whose message is shown to the user. Code 402 means the licence limit is reached;
/// Detail carries the server's own text when there is one.
/// </summary>
public class ErrorMessageException : Exception
{
    public ErrorMessageException(string message) : this(message, 0)
    {
    }

    public ErrorMessageException(string message, int code) : base(message)
    {
        ErrorMessage = new ErrorMessage(message, code);
    }

    public ErrorMessageException(string message, string? detail) : this(message, 0)
    {
        Detail = detail;
    }

    public ErrorMessage ErrorMessage { get; }

    public string? Detail { get; }
}
