using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory;

/// <summary>
/// StreamJsonRpc's newline-delimited handler, ending each message with a bare '\n' as the peers
/// expect (the library's default is "\r\n").
/// </summary>
public class NewLineDelimitedMessageHandlerWrapper : NewLineDelimitedMessageHandler
{
    public NewLineDelimitedMessageHandlerWrapper(System.IO.Stream writer, System.IO.Stream reader,
        IJsonRpcMessageTextFormatter formatter) : base(writer, reader, formatter)
    {
        NewLine = NewLineStyle.Lf;
    }
}
