namespace Shared.Extensions;

public static class ExceptionExtensions
{
    /// <summary>
    /// The message of the exception followed by those of its inner exceptions.
    /// </summary>
    public static string GetMessage(this Exception exception)
    {
        var message = exception.Message;
        for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
            message += $" ({inner.Message})";
        return message;
    }
}
