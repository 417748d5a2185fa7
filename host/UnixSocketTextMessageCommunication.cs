/*
 * Wraps one connected Unix-domain socket as UTF-8 text lines. Reads take one line at a time, while
 * sends write the caller's text unchanged under a lock shared by the blocking and async paths.
 */
using System.Net.Sockets;
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Host;

/// <summary>
/// One client of a Unix-domain socket: a message is a '\n'-terminated UTF-8 line.
/// </summary>
public class UnixSocketTextMessageCommunication : ITextMessageCommunication
{
    private readonly Socket _socket;
    private readonly NetworkStream _stream;
    private readonly StreamReader _reader;
    /// <summary>
    /// One permit shared by SendMessage and SendMessageAsync, so the bytes of concurrent messages
    /// do not interleave.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Set to 1 by the first Dispose; Interlocked makes later calls return at once.
    /// </summary>
    private int _disposed;

    public UnixSocketTextMessageCommunication(Socket socket)
    {
        _socket = socket;
        // The stream owns the socket, so disposing the reader closes the stream and the socket
        // with it.
        _stream = new NetworkStream(socket, true);
        _reader = new StreamReader(_stream, new UTF8Encoding(false));
    }

    /// <summary>
    /// ReadLine drops the line ending; a null at the end of the stream becomes an IOException so
    /// callers can tell a closed peer from a message.
    /// </summary>
    public string ReadMessage() =>
        _reader.ReadLine() ?? throw new IOException("The peer closed the connection.");

    public async Task<string> ReadMessageAsync() =>
        await _reader.ReadLineAsync() ?? throw new IOException("The peer closed the connection.");

    /// <summary>
    /// The text is written as given; it ends each message with '\n'.
    /// </summary>
    public void SendMessage(string message)
    {
        var bytes = Encoding.UTF8.GetBytes(message);
        _writeLock.Wait();
        try
        {
            _stream.Write(bytes);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task SendMessageAsync(string message)
    {
        var bytes = Encoding.UTF8.GetBytes(message);
        await _writeLock.WaitAsync();
        try
        {
            await _stream.WriteAsync(bytes);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        try
        {
            // Shutdown tells the peer no more data follows; a socket that is already disconnected
            // throws a SocketException, which is ignored so disposal goes on.
            _socket.Shutdown(SocketShutdown.Both);
        }
        catch (SocketException)
        {
        }
        // Closes the reader, the stream and the socket in one step.
        _reader.Dispose();
    }
}
