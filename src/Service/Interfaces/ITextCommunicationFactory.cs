using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces;

/// <summary>
/// Opens client connections to a local service, e.g. the VPN driver.
/// </summary>
public interface ITextCommunicationFactory
{
    /// <summary>
    /// A new connection on each call.
    /// </summary>
    ITextMessageCommunication Create();
}
