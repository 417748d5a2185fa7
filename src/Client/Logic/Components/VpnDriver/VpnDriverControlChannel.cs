/*
 * Turns one site's share of the driver control channel into a text message stream. Incoming
 * payloads for every site arrive through the shared communication events; only those for this site
 * id are serialized to JSON and queued in an unbounded channel. Reads wait on that queue until a
 * message arrives or the shared cancellation source fires, which happens on a lost driver
 * connection, an error for this site, or Dispose. From then on every read throws IOException.
 * Outgoing text is buffered until a newline arrives, then parsed as one JSON document and sent
 * with the site id.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Utility;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
{
    private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
    private readonly string _siteId;
    /// <summary>
    /// Never reset once cancelled, so a channel whose connection dropped cannot be reused.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Unbounded, so writers never wait and messages pile up until someone reads them.
    /// </summary>
    private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();
    /// <summary>
    /// Holds outgoing text that has not yet reached a newline; guarded by _writeLock.
    /// </summary>
    private string _sendBuffer = "";
    private readonly object _writeLock = new();

    public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
    {
        _siteId = siteId;
        _vpnDriverCommunication = vpnDriverCommunication;
        vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
        vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
        vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
    }


    void FilterIncomingMessage(string siteId, object message)
    {
        if (siteId != _siteId)
            return; // Ignore message from someone else

        var messageString = message.ToJson();
        try
        {
            // TryWrite returns false rather than waiting once the writer has been completed by
            // Dispose, so late messages are dropped.
            _incomingMessages.Writer.TryWrite(messageString);
        }
        catch (InvalidOperationException)
        {
            // Channel closed, drop message
        }


    }

    void ConnectionChanged(bool connected)
    {
        // Only a drop cancels; a reconnect does not revive this channel.
        if (!connected)
        {
            _cancellationTokenSource.Cancel();
        }
    }

    void Disconnect(string siteId)
    {
        // Errors for other sites are ignored.
        if (siteId != _siteId)
            return;
        _cancellationTokenSource.Cancel();
    }

    public string ReadMessage()
    {
        try
        {
            var readTask = _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
            // Blocks the calling thread until a message arrives; a cancellation surfaces as the
            // OperationCanceledException itself.
            return readTask.AsTask().GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // Any cancellation, whether from a lost connection, a site error or Dispose, is
            // reported as a lost vpnd connection.
            throw new IOException($"'{_siteId}': vpnd connection is lost.");
        }
        catch (ChannelClosedException)
        {
            throw new IOException($"'{_siteId}': connection already closed.");
        }
    }

    public async Task<string> ReadMessageAsync()
    {
        try
        {
            return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            throw new IOException($"'{_siteId}': vpnd connection is lost.");
        }
        catch (ChannelClosedException)
        {
            throw new IOException($"'{_siteId}': connection already closed.");
        }
    }

    public void SendMessage(string message)
    {
        lock (_writeLock)
        {
            // For example, "{\"a\":" is held in the buffer, and a following "1}\n" completes it,
            // so "{\"a\":1}\n" is parsed and sent.
            _sendBuffer += message;

            var nlIdx = _sendBuffer.IndexOf('\n');
            if (nlIdx == -1)
            {
                // We need a full message ending with a linebreak
                return;
            }

            // Everything buffered, including any text after the first newline, is parsed as a
            // single document. The buffer is cleared first, so a parse exception discards that
            // text.
            var completeMessage = _sendBuffer;
            _sendBuffer = "";

            var jsonDoc = JsonDocument.Parse(completeMessage);
            var contract = new VpnDriverControlChannelMessageContract
            {
                SiteId = _siteId,
                Message = jsonDoc
            };
            _vpnDriverCommunication.SendControlChannelMessage(contract);
        }
    }

    public Task SendMessageAsync(string message)
    {
        // Runs the synchronous send on the thread pool; the lock keeps concurrent sends from
        // interleaving in the buffer.
        return Task.Run(() => SendMessage(message));
    }

    public void Dispose()
    {
        // Unsubscribes before cancelling, so no new message is queued after reads have been
        // cancelled.
        _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
        _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
        _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;
        try
        {
            _cancellationTokenSource.Cancel();
            // Completing the writer makes further TryWrite calls fail; a second Complete throws
            // InvalidOperationException, which the catch absorbs.
            _incomingMessages.Writer.Complete();
        }
        catch (InvalidOperationException)
        {
            // Might already be disposed
        }
    }
}
