/*
 * Records the outcome of one control-channel request so that polling code can read it later.
 * CreateRequest returns the callback to hand to the request; that callback logs a failure and
 * stores the result it receives. ResultCollected tells whether any result has arrived, and
 * GetResult reads it under the lock, throwing when none has arrived yet or rethrowing the stored
 * error.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// Holds the outcome of one control-channel request. The callback from CreateRequest runs on a
/// thread-pool continuation, so the result is stored under a lock.
/// </summary>
public class ControlChannelRequestHandler : IControlChannelRequestHandler
{
    private readonly string _debugName;
    private readonly object _resultLock = new();
    private AsyncRequestResult<bool>? _result;

    public ControlChannelRequestHandler(string debugName)
    {
        _debugName = debugName;
    }

    public Action<AsyncRequestResult<bool>, string> CreateRequest()
    {
        return (result, method) =>
        {
            if (result.Error != null)
            {
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Request '{method}' failed. Reason '{result.Error.Message}'."));
            }

            lock (_resultLock)
            {
                // A second call of the callback overwrites the first result.
                _result = result;
            }
        };
    }

    public bool ResultCollected()
    {
        lock (_resultLock)
        {
            return _result != null;
        }
    }

    public bool GetResult()
    {
        AsyncRequestResult<bool>? result;
        lock (_resultLock)
        {
            // Only the reference is taken under the lock; the checks below run on this local copy.
            result = _result;
        }

        if (result == null)
        {
            throw new InvalidOperationException("The request has not completed yet.");
        }

        if (result.Error != null)
        {
            // The stored exception object itself is thrown again here, so its stack trace restarts
            // at this line.
            throw result.Error;
        }

        return result.Result;
    }
}
