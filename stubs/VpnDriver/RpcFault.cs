// Stand-in for the VPN driver service and its gateways: a JSON-RPC error answer (code and message).
namespace VpnDriverStub;

public class RpcFault : Exception
{
    public RpcFault(int code, string message) : base(message)
    {
        Code = code;
    }

    public int Code { get; }
}
