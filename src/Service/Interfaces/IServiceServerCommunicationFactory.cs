using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces;

/// <summary>
/// The service's local endpoint (named pipe, Unix-domain socket...): one text channel per client.
/// </summary>
public interface IServiceServerCommunicationFactory
{
    /// <summary>
    /// Opens the endpoint; a relative endpoint name is placed in the working directory when one is
    /// given.
    /// </summary>
    void Listen(string? workingDirectory);

    /// <summary>
    /// Waits for the next client.
    /// </summary>
    Task<ITextMessageCommunication> AcceptAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Closes the endpoint; clients already accepted stay connected.
    /// </summary>
    void Close();
}
