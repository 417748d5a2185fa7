namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A byte link to one peer, such as an accepted TCP connection.
/// </summary>
public interface ICommunication : IDisposable
{
    /// <summary>
    /// Waits at most timeoutSeconds for data and returns what arrived (possibly nothing); throws
    /// IOException once the peer has closed the link.
    /// </summary>
    byte[] Read(int timeoutSeconds);

    void Write(byte[] data);
}
