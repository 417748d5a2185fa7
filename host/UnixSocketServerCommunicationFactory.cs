/*
 * Binds a listening Unix-domain socket at a path, hands out accepted connections as text
 * communications, and on Close removes the socket file it created. Listen must come before
 * AcceptAsync.
 */
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Host;

/// <summary>
/// The service endpoint as a Unix-domain socket file; a stale file from an earlier run is replaced.
/// </summary>
public class UnixSocketServerCommunicationFactory : IServiceServerCommunicationFactory
{
    private readonly string _socketPath;
    /// <summary>
    /// Set by Listen and cleared by Close; AcceptAsync throws while it is null.
    /// </summary>
    private Socket? _listener;
    /// <summary>
    /// Remembers the path actually bound, so Close deletes that file even when it was built from a
    /// working directory.
    /// </summary>
    private string? _boundPath;

    public UnixSocketServerCommunicationFactory(string socketPath)
    {
        _socketPath = socketPath;
    }

    public void Listen(string? workingDirectory)
    {
        // A relative socket path is resolved against the working directory when one is given,
        // otherwise against the current directory.
        var path = workingDirectory == null ? Path.GetFullPath(_socketPath) : Path.Combine(workingDirectory, _socketPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Binding fails on an existing file, so any leftover file is deleted first; File.Delete
        // does not throw when there is none.
        File.Delete(path);

        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen();
        _listener = listener;
        _boundPath = path;
        Log.Info($"Listening on '{path}'.");
    }

    public async Task<ITextMessageCommunication> AcceptAsync(CancellationToken cancellationToken)
    {
        var listener = _listener ?? throw new InvalidOperationException("Not listening.");
        var socket = await listener.AcceptAsync(cancellationToken);
        return new UnixSocketTextMessageCommunication(socket);
    }

    public void Close()
    {
        _listener?.Dispose();
        _listener = null;
        if (_boundPath != null)
        {
            File.Delete(_boundPath);
            _boundPath = null;
        }
    }
}
