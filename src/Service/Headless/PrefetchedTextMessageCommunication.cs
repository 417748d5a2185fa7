/*
 * Wraps a channel so that the first read returns a message already taken from it, and later reads
 * go to the channel itself; sends and disposal pass straight through.
 */
using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Headless;

/// <summary>
/// Gives back a message that was already read from the channel before reading on from it.
/// </summary>
public class PrefetchedTextMessageCommunication : ITextMessageCommunication
{
    private readonly ITextMessageCommunication _communication;
    private string? _prefetchedMessage;

    public PrefetchedTextMessageCommunication(ITextMessageCommunication communication, string prefetchedMessage)
    {
        _communication = communication;
        _prefetchedMessage = prefetchedMessage;
    }

    /// <summary>
    /// Interlocked.Exchange takes the held message and clears it in one step, so even two
    /// concurrent reads hand it out only once.
    /// </summary>
    public string ReadMessage() => Interlocked.Exchange(ref _prefetchedMessage, null) ?? _communication.ReadMessage();

    public Task<string> ReadMessageAsync() =>
        Interlocked.Exchange(ref _prefetchedMessage, null) is { } message
            ? Task.FromResult(message)
            : _communication.ReadMessageAsync();

    public void SendMessage(string message) => _communication.SendMessage(message);

    public Task SendMessageAsync(string message) => _communication.SendMessageAsync(message);

    public void Dispose() => _communication.Dispose();
}
