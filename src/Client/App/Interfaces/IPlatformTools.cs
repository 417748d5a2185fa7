namespace Shared.Client.App.Interfaces;

/// <summary>
/// Platform hooks of the client process.
/// </summary>
public interface IPlatformTools
{
    /// <summary>
    /// False when the client should stop processing.
    /// </summary>
    bool ShouldIBeRunning { get; }

    /// <summary>
    /// Set by the VPN driver, e.g. while it upgrades.
    /// </summary>
    bool Pause { set; }

    void ClearCookies();
}
