/*
 * Builds a fresh socket factory and listener on the same path at each call, so a rebuilt listener
 * deletes and rebinds the socket file of the one before.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;

namespace Host;

/// <summary>
/// Creates the per-user app's UI listener on a Unix-domain socket.
/// </summary>
public class UnixSocketServiceListenerFactory : IServiceListenerFactory
{
    private readonly string _socketPath;
    private readonly StatusProvider _statusProvider;

    public UnixSocketServiceListenerFactory(string socketPath, StatusProvider statusProvider)
    {
        _socketPath = socketPath;
        _statusProvider = statusProvider;
    }

    public IServiceListener CreateServiceListener() =>
        new UnixSocketServiceListener(new UnixSocketServerCommunicationFactory(_socketPath), _statusProvider);
}
