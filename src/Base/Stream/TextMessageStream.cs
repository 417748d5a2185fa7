/*
 * Turns a message link into a byte stream. A read fetches one message, turns it into its UTF-8
 * bytes plus '\n' and hands those bytes out over as many reads as the caller's buffers need. A
 * write decodes the bytes to text, keeps any unfinished line and sends each finished line as its
 * own message. Synchronous Read blocks on the async path. Reads and writes keep separate state.
 */
using System.Text;
using Shared.Base.Extensions;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Base.Stream;

/// <summary>
/// A duplex byte stream over a message link: a read returns each message's UTF-8 bytes followed
/// by '\n'; written bytes are collected into lines, and each whole line (with its '\n') is sent as
/// one message. The end of the link reads as the end of the stream. Disposing closes the link.
/// </summary>
public class TextMessageStream : System.IO.Stream
{
    private readonly ITextMessageCommunication _communication;
    private readonly string _name;
    /// <summary>
    /// Stateful and always fed with flush false, so the next write completes a multi-byte character
    /// split across two writes.
    /// </summary>
    private readonly Decoder _decoder = new UTF8Encoding(false).GetDecoder();
    /// <summary>
    /// Holds the text of the line that has no '\n' yet, until a later write finishes it.
    /// </summary>
    private readonly StringBuilder _writeBuffer = new();
    /// <summary>
    /// Serializes TakeLines, so concurrent writes cannot interleave the decoder state or the
    /// buffered text.
    /// </summary>
    private readonly object _writeLock = new();
    /// <summary>
    /// Holds the bytes of the current message, and _readOffset counts how many of them reads have
    /// already returned.
    /// </summary>
    private byte[] _readBuffer = Array.Empty<byte>();
    private int _readOffset;
    private Task<string>? _pendingRead;
    /// <summary>
    /// Set once the link reports it is closed or disposed; every later read returns 0 without
    /// touching the link.
    /// </summary>
    private bool _ended;

    public TextMessageStream(ITextMessageCommunication communication, string name)
    {
        _communication = communication;
        _name = name;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Blocks the calling thread until the async read has produced a result.
        return ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // An empty buffer gets 0 at once and starts no link read.
        if (buffer.Length == 0)
            return 0;

        // Fetches a new message only after the previous one is fully handed out. An empty message
        // still gives one '\n' byte, so the loop then ends.
        while (_readOffset >= _readBuffer.Length)
        {
            if (_ended)
                return 0;

            // A read abandoned by a cancellation stays pending, so its message is not lost.
            _pendingRead ??= _communication.ReadMessageAsync();
            string message;
            try
            {
                // On cancellation WaitAsync throws while the link read keeps running; the finally
                // block then leaves that read in _pendingRead for the next call.
                message = await _pendingRead.WaitAsync(cancellationToken);
            }
            catch (IOException e)
            {
                Log.Debug($"[{_name}] Link closed: {e.Message}");
                _ended = true;
                return 0;
            }
            catch (ObjectDisposedException)
            {
                _ended = true;
                return 0;
            }
            finally
            {
                // Completed reads, faulted ones included, are cleared so their result is never
                // used twice.
                if (_pendingRead.IsCompleted)
                    _pendingRead = null;
            }

            _readBuffer = Encoding.UTF8.GetBytes(message + "\n");
            _readOffset = 0;
        }

        // Example: the message "ok" gives the bytes o, k and \n; a 2-byte buffer gets 2 bytes, and
        // the next read gets the remaining 1.
        var length = Math.Min(buffer.Length, _readBuffer.Length - _readOffset);
        _readBuffer.AsMemory(_readOffset, length).CopyTo(buffer);
        _readOffset += length;
        return length;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        // Example: writing the bytes of "a\nb" sends "a\n" and keeps "b" until a later write
        // supplies its newline.
        foreach (var line in TakeLines(buffer.AsSpan(offset, count)))
            _communication.SendMessage(line);
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        foreach (var line in TakeLines(buffer.Span))
            await _communication.SendMessageAsync(line);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        return WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    }

    /// <summary>
    /// Does nothing, so an unfinished line is sent only once its newline is written.
    /// </summary>
    public override void Flush()
    {
    }

    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _communication.Dispose();
        base.Dispose(disposing);
    }

    private List<string> TakeLines(ReadOnlySpan<byte> bytes)
    {
        lock (_writeLock)
        {
            // GetCharCount does not advance the decoder, so the array is exactly as long as what
            // GetChars then writes.
            var chars = new char[_decoder.GetCharCount(bytes, false)];
            _decoder.GetChars(bytes, chars, false);
            _writeBuffer.Append(chars);
            return _writeBuffer.TakeCompleteLines();
        }
    }
}
