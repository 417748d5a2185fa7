namespace Shared.Communication.Rpc;

/// <summary>
/// The remote side answered a JSON-RPC request with an error.
/// </summary>
public class RpcException : Exception
{
    public RpcException(RpcError error) : base(error.Message)
    {
        RpcError = error;
    }

    public RpcError RpcError { get; }
}
