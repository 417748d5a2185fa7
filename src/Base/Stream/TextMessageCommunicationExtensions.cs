using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream;

public static class TextMessageCommunicationExtensions
{
    /// <summary>
    /// The link as a duplex stream of newline-delimited messages; see TextMessageStream.
    /// </summary>
    public static System.IO.Stream AsStream(this ITextMessageCommunication communication, string name)
    {
        return new TextMessageStream(communication, name);
    }
}
