namespace Shared.Service.Interfaces;

/// <summary>
/// What the operating system's service host calls: StartService on start, Dispose on stop.
/// </summary>
public interface ISystemService : IDisposable
{
    Task StartService(bool blocking = false);
}
