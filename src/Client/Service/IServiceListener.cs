namespace Shared.Client.Service;

/// <summary>
/// Accepts the UI connection of the per-user app.
/// </summary>
public interface IServiceListener : IDisposable
{
    /// <summary>
    /// Raised when the client should stop, e.g. some time after the UI went away.
    /// </summary>
    event Action? OnShutdown;

    void Start();

    /// <summary>
    /// True when the connected UI could be reached.
    /// </summary>
    Task<bool> PingAsync();
}
