using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Extensions;
using Shared.FIDO2;
using Shared.Ssl;

using System.Net;

namespace Shared.Client.App;

/// <summary>
/// The type holds the main business logic context for all clients.
/// </summary>
public class ApplicationContext : IDisposable
{
    /// <summary>
    /// The callbacks are held in static fields so the delegates passed to native code stay
    /// reachable for the life of the process.
    /// </summary>
    private static readonly SslWrapper.LogCallback ShimLogCallback = LogFunction;
    private static readonly Fido2Wrapper.LogCallback ShimFido2LogCallback = LogFunction;
    private readonly BusinessLogic _businessLogic;
    private readonly Os _osInformation;

    private Task? _businessLogicTask;

    /// <summary>
    /// Initializes a new instance of the ApplicationContext class.
    /// </summary>
    /// <param name="logicFactory">
    /// An instance of <see cref="LogicFactory"/> referencing factory which is used to create new instances of the
    /// business logic.
    /// </param>
    /// <param name="waitForReady">
    /// Optional condition to wait for business logic to be ready before becoming available.
    /// </param>
    protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true)
    {
        _businessLogic = logicFactory.CreateBusinessLogic(waitForReady);
        _osInformation = logicFactory.OsInformation;
    }

    /// <inheritdoc />
    public virtual void Dispose()
    {
        if (_businessLogic is null)
        {
            return;
        }

        _businessLogic.Shutdown();
        _businessLogic.Dispose();
    }

    protected void ShutdownBusinessLogic()
    {
        Log.Debug("Shutdown business logic");

        _businessLogic?.Shutdown();
    }

    protected async Task StartBusinessLogic()
    {
        // Environment details are logged only after the business logic reports ready; with
        // waitForReady false this may return at once.
        await _businessLogic.WaitForReady();

        Log.Info("Process starting.");
        Log.Info($"Running as user '{Environment.UserName}'.");
        Log.Info($"Client Version: {Utility.Version.ApplicationVersion.Current()?.Version}");
        Log.Info($"OS Information: {_osInformation.Name} {_osInformation.Version}");
        Log.Info($"Runtime Version: {Environment.Version}");
        Log.Info($"Hostname: {Environment.MachineName}");
        Log.Info($"DNS Hostname: {Dns.GetHostName()}");

        SetShimLogging();

        Log.Info($"Using: {SslWrapper.shim_get_ssl_version()}");

        // Start business logic
        _businessLogicTask = Task.Run(() => _businessLogic.StartAsync());

        // Logged right after the task is queued, not when the logic thread actually finishes.
        Log.Debug("BusinessLogic Thread ended");
    }

    private static void SetShimLogging()
    {
        // Native shim logging is wired up only at Debug level or lower, since every shim message
        // is written at Debug.
        if (Log.Level > LogLevel.Debug)
        {
            return;
        }

        SslWrapper.shim_set_log_callback(ShimLogCallback, SslWrapper.ShimLogLevel.Level2);
        Fido2Wrapper.shim_fido2_set_log_callback(ShimFido2LogCallback, Fido2Wrapper.Fido2ShimLogLevel.Level2);
    }

    private static void LogFunction(string text) =>
        Log.Debug($"SHIM: '{text}'");

    protected void WaitForBusinessLogicThread()
    {
        Log.Debug("Waiting for logic thread to end");

        // Returns straight away when the business logic was never started.
        if (_businessLogicTask is null)
        {
            return;
        }

        // Blocks the calling thread and rethrows any exception from the logic task.
        _businessLogicTask.GetAwaiter().GetResult();

        Log.Debug("Logic thread ended");
    }
}
