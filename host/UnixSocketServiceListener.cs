/*
 * Listens on a Unix-domain socket for the per-user app's UI and passes each accepted connection to
 * a LiveAppHandler, which builds the live app and decides whether to take it. Start binds the
 * socket and runs the accept loop in the background until Dispose cancels it. The handler's
 * shutdown callback is raised as OnShutdown.
 */
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;

namespace Host;

/// <summary>
/// The per-user app's UI listener: one UI at a time, and the app quits some time after losing it.
/// </summary>
public class UnixSocketServiceListener : IServiceListener
{
    /// <summary>
    /// The UI has five seconds to answer a ping before PingAsync reports it as unreachable.
    /// </summary>
    private const int PingTimeoutMilliseconds = 5_000;

    private readonly UnixSocketServerCommunicationFactory _communicationFactory;
    private readonly LiveAppHandler _liveAppHandler;
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    public UnixSocketServiceListener(UnixSocketServerCommunicationFactory communicationFactory,
        StatusProvider statusProvider)
    {
        _communicationFactory = communicationFactory;
        _liveAppHandler = new LiveAppHandler(
            new EmpowerLiveAppFactory(statusProvider, statusProvider.AppSettings.ClientType == ClientType.Web),
            App.DefaultQuitOnConnectionLost, () => OnShutdown?.Invoke());
    }

    public event System.Action? OnShutdown;

    public void Start()
    {
        _communicationFactory.Listen(null);
        // Start returns once the socket is bound; accepting runs on the thread pool.
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        var token = _cancellationTokenSource.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                var communication = await _communicationFactory.AcceptAsync(token);
                // A connection the handler does not take is closed at once, so its client sees the
                // socket end.
                if (_liveAppHandler.CreateLiveApp(communication) is null)
                {
                    communication.Dispose();
                }
            }
            catch (Exception e) when (!token.IsCancellationRequested)
            {
                Log.Warn($"Accepting a UI connection failed: {e.Message}");
                return;
            }
            catch (Exception)
            {
                return;
            }
        }
    }

    public Task<bool> PingAsync() => _liveAppHandler.PingAsync(PingTimeoutMilliseconds);

    public void Dispose()
    {
        // Cancelling before closing the socket makes the accept loop see its failure as a shutdown
        // rather than an error to log.
        _cancellationTokenSource.Cancel();
        _communicationFactory.Close();
        _liveAppHandler.Dispose(true);
    }
}
