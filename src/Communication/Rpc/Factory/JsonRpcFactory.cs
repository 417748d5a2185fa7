using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory;

public static class JsonRpcFactory
{
    /// <summary>
    /// A JSON-RPC link over the message communication, newline-delimited with System.Text.Json,
    /// serving the target's methods. It is not listening yet: the caller starts it.
    /// </summary>
    public static JsonRpc CreateJsonRpc(ITextMessageCommunication communication, string name, object target)
    {
        var stream = communication.AsStream(name);
        var handler = new NewLineDelimitedMessageHandlerWrapper(stream, stream, new SystemTextJsonFormatter());
        var jsonRpc = new JsonRpc(handler)
        {
            ExceptionOptions = ExceptionSettings.UntrustedData,
            TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource(name)
        };
        jsonRpc.AddLocalRpcTarget(target);
        return jsonRpc;
    }
}
