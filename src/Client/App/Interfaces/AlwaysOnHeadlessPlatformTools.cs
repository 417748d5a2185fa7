namespace Shared.Client.App.Interfaces;

/// <summary>
/// Uses a signal from Controller to decide if App should close.
/// Primary usage is to satisfy the override that private key for TLS session is removed on close.
/// </summary>
public class AlwaysOnHeadlessPlatformTools : IPlatformTools
{
    /// <summary>
    /// The app keeps running until Pause is set, which makes this report that it should stop.
    /// </summary>
    public bool ShouldIBeRunning => !Pause;
    public void ClearCookies()
    {}

    public bool Pause { get; set; } = false;
}
