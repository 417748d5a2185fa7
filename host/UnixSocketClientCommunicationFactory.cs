/*
 * Opens a new stream connection to a Unix-domain socket path on each Create and wraps it as
 * line-based text messages.
 */
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;

namespace Host;

/// <summary>
/// Client connections to a local service (the VPN driver) on a Unix-domain socket.
/// </summary>
public class UnixSocketClientCommunicationFactory : ITextCommunicationFactory
{
    private readonly string _socketPath;

    public UnixSocketClientCommunicationFactory(string socketPath)
    {
        _socketPath = socketPath;
    }

    public ITextMessageCommunication Create()
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            socket.Connect(new UnixDomainSocketEndPoint(_socketPath));
        }
        catch
        {
            // A failed connect, such as a missing socket file, disposes the socket so no handle
            // leaks, and the error goes on to the caller.
            socket.Dispose();
            throw;
        }

        return new UnixSocketTextMessageCommunication(socket);
    }
}
