namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A link that carries text messages. A read returns one whole message without its trailing
/// newline, waits until one is there and throws IOException once the link is gone. A send takes
/// text that ends each message with '\n' (a sender may buffer until the newline arrives).
/// </summary>
public interface ITextMessageCommunication : IDisposable
{
    string ReadMessage();

    Task<string> ReadMessageAsync();

    void SendMessage(string message);

    Task SendMessageAsync(string message);
}
