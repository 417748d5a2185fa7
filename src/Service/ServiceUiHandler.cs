using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;

namespace Shared.Service;

/// <summary>
/// The service side of the UI link: one UI at a time, and the service keeps running when it goes.
/// </summary>
public class ServiceUiHandler : IDisposable
{
    private readonly LiveAppHandler _liveAppHandler;

    public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configurationManager,
        IPlatformTools platformTools)
    {
        _liveAppHandler = new LiveAppHandler(
            new EmpowerLiveAppFactory(statusProvider, statusProvider.AppSettings.ClientType == ClientType.Web), false,
            statusProvider.Shutdown);
    }

    /// <summary>
    /// Null when a UI is already connected; the caller then closes the communication.
    /// </summary>
    public IDisposable? CreateLiveApp(ITextMessageCommunication communication) =>
        _liveAppHandler.CreateLiveApp(communication);

    public void Dispose()
    {
        _liveAppHandler.Dispose(true);
    }
}
