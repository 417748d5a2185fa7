namespace Shared.Client.App.Interfaces;

public class NullPlatformTools : IPlatformTools
{
    /// <summary>
    /// The service (on Win or *nix) behaves more as a daemon, rather than a regular application that
    /// can be closed. If it should be time for the client to close itself, it should always wait
    /// until the service has told it so. Essentially the service tells the client to close and not the
    /// other way around.
    /// </summary>
    public bool ShouldIBeRunning => true;
    /// <summary>
    /// Setting Pause has no effect because this implementation always keeps running.
    /// </summary>
    public bool Pause { set { } }

    public virtual void ClearCookies()
    { }
}
