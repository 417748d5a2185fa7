namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// Outcome of an asynchronous request: the result, or the error it failed with.
/// </summary>
public class AsyncRequestResult<T>
{
    public T Result { get; }
    public Exception? Error { get; }

    public AsyncRequestResult(T result, Exception? error)
    {
        Result = result;
        Error = error;
    }
}
