/*
 * Runs the service endpoint's accept loop. Start opens the endpoint and starts the loop on the
 * thread pool. Each accepted client is passed to the connection factory without being awaited.
 * Dispose cancels the shared token, closes the endpoint and waits briefly for the loop, while
 * clients already handed over stay open.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Service;

/// <summary>
/// Accepts the clients of the service endpoint and hands each to the connection factory.
/// </summary>
public class ServiceListener : IDisposable
{
    private readonly IServiceServerCommunicationFactory _communicationServerFactory;
    private readonly HeadlessConnectionFactory _connectionFactory;
    private readonly string? _workingDirectory;
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private Task? _acceptTask;

    public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory,
        HeadlessConnectionFactory connectionFactory, string? workingDirectory)
    {
        _communicationServerFactory = communicationServerFactory;
        _connectionFactory = connectionFactory;
        _workingDirectory = workingDirectory;
    }

    /// <summary>
    /// The endpoint is open when this returns; clients are accepted in the background.
    /// </summary>
    public void Start()
    {
        _communicationServerFactory.Listen(_workingDirectory);
        _acceptTask = Task.Run(AcceptLoopAsync);
        Log.Info("Service listener started.");
    }

    private async Task AcceptLoopAsync()
    {
        var token = _cancellationTokenSource.Token;
        while (!token.IsCancellationRequested)
        {
            ITextMessageCommunication communication;
            try
            {
                communication = await _communicationServerFactory.AcceptAsync(token);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                // Any exception thrown once cancellation is requested ends the loop without being
                // logged.
                break;
            }
            catch (Exception e)
            {
                Log.Error($"Accepting a service client failed: {e.Message}");
                try
                {
                    // Other accept failures are retried after one second so a lasting failure does
                    // not spin; cancellation cuts the delay short and the loop condition then
                    // exits.
                    await Task.Delay(1_000, token);
                }
                catch (OperationCanceledException)
                {
                }
                continue;
            }

            // Not awaited, so a slow client does not hold up the next accept; the handler catches
            // its own exceptions.
            _ = HandleConnectionAsync(communication);
        }
    }

    private async Task HandleConnectionAsync(ITextMessageCommunication communication)
    {
        try
        {
            await _connectionFactory.HandleConnectionAsync(communication);
        }
        catch (Exception e)
        {
            Log.Warn($"Service client failed: {e.Message}");
            // An exception escaping the factory, such as the IOException when the client leaves
            // before its first message, leaves the channel open, so it is closed here.
            communication.Dispose();
        }
    }

    /// <summary>
    /// Stops accepting; clients already handed over are closed by their handlers.
    /// </summary>
    public void Dispose()
    {
        _cancellationTokenSource.Cancel();
        _communicationServerFactory.Close();
        try
        {
            // Waits at most five seconds, then returns even if the loop is still running.
            _acceptTask?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
        Log.Info("Service listener stopped.");
    }
}
