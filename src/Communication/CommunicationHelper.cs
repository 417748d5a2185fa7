using Shared.Base.Constants;

namespace Shared.Communication;

public static class CommunicationHelper
{
    /// <summary>
    /// A token source that cancels after the given time, or after the default RPC timeout.
    /// </summary>
    public static CancellationTokenSource GetTimeoutTokenSource(int? timeoutMilliseconds = null)
    {
        return new CancellationTokenSource(timeoutMilliseconds ?? Timeouts.DefaultRpcTimeoutMilliseconds);
    }
}
