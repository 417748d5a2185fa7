namespace Shared.Base.Constants;

public static class Timeouts
{
    /// <summary>
    /// How long a JSON-RPC request may wait for its answer unless the caller says otherwise.
    /// </summary>
    public const int DefaultRpcTimeoutMilliseconds = 30_000;
}
