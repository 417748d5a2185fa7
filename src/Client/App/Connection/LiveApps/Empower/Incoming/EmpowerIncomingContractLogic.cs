using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// Runs the incoming UI calls of one live app against the StatusProvider.
/// </summary>
public class EmpowerIncomingContractLogic : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private bool _disposed;

    public EmpowerIncomingContractLogic(StatusProvider statusProvider)
    {
        _statusProvider = statusProvider;
    }

    /// <summary>
    /// Failures are logged and rethrown, so the UI receives them as error answers.
    /// </summary>
    public object? ContractResponse<TContract>(IncomingContractLogic<TContract> logic)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        try
        {
            return logic.Execute(_statusProvider);
        }
        catch (Exception e)
        {
            Log.Warn($"{logic.GetType().Name} failed: {e.Message}");
            throw;
        }
    }

    /// <summary>
    /// Credentials are cleared unless the user chose to keep them.
    /// </summary>
    public void Logout()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _statusProvider.Logout(!_statusProvider.AppSettings.KeepCredentials);
    }

    public Task SuspendAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _statusProvider.SuspendAsync();
    }

    public void Resume()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _statusProvider.Resume();
    }

    /// <summary>
    /// Stops the business logic.
    /// </summary>
    public void Shutdown()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _statusProvider.Shutdown();
    }

    public void Dispose()
    {
        _disposed = true;
    }
}
