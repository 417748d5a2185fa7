namespace Shared.Base.Exceptions;

/// <summary>
/// A remote operation failed for a reason the caller cannot fix.
/// </summary>
public class OperationFailedException : Exception
{
    public OperationFailedException(string message) : base(message)
    {
    }

    public OperationFailedException(string message, Exception inner) : base(message, inner)
    {
    }
}
