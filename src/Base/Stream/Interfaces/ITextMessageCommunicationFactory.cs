namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Opens a message link to one site (its control channel).
/// </summary>
public interface ITextMessageCommunicationFactory
{
    ITextMessageCommunication Create(string siteId);
}
