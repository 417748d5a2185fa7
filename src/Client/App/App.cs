using System.Diagnostics;

using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App;

/// <summary>
/// Base client application entry point.
/// The instance is initialised and runs for duration of the application.
/// </summary>
public class App : ApplicationContext
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly IServiceListenerFactory _serviceListenerFactory;

    // We do want to disconnect if the service becomes unavailable. We do not want to reconnect because this can cause
    // issues on the service side in the situation the service has exited and a new instance of the service has been
    // started.
    public const bool DefaultQuitOnConnectionLost = true;

    private IServiceListener? _serviceListener;
    
    #pragma warning disable CS0162 // Unreachable code detected
    private const bool _isDebug = false;
    #pragma warning restore CS0162 // Unreachable code detected

#pragma warning disable CS9107 // Parameter 'serviceListenerFactory' is captured into the state of the enclosing type and its value is also passed to the base constructor. The value might be captured by the base class as well.
    public App(LogicFactory logicConfig, IServiceListenerFactory serviceListenerFactory)
        : base(logicConfig)
#pragma warning restore CS9107 // Parameter 'serviceListenerFactory' is captured into the state of the enclosing type and its value is also passed to the base constructor. The value might be captured by the base class as well.
    {
        _serviceListenerFactory = serviceListenerFactory;
    }

    public static void RegisterAppExceptionHandler()
    {
        var domain = AppDomain.CurrentDomain;
        domain.UnhandledException += (_, args) =>
        {
            // Assumes the unhandled object is an Exception; any other thrown object would make
            // this cast fail inside the handler.
            var exception = (Exception)args.ExceptionObject;

            Log.Fatal("App".CreateCallerLog($"Unhandled exception '{exception}"));
        };
    }

    /// <summary>
    /// With the debug flag false this always runs the function; with it true it returns the default
    /// value of the type instead.
    /// </summary>
    public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func) => 
        _isDebug ? default! : func();

    /// <summary>
    /// The listener is unhooked and disposed before the base shuts down the business logic, so its
    /// shutdown event cannot fire into a disposed context.
    /// </summary>
    public override void Dispose()
    {
        if (_serviceListener != null)
        {
            _serviceListener.OnShutdown -= ShutdownBusinessLogic;
            _serviceListener.Dispose();
            _serviceListener = null;
        }
        
        base.Dispose();
    }

    public async Task RestartServiceListenerIfNeededAsync()
    {
        if (_serviceListener == null)
        {
            RestartServiceListener();
            return;
        }
        await CheckServiceListenerAsync();
    }
    
    /// <summary>
    /// Only reached when a listener exists, which is why the null-forgiving access below holds.
    /// </summary>
    private async Task CheckServiceListenerAsync()
    {
        var success = false;
        // Up to three pings with one second between failures, so a busy service gets about two
        // seconds before the listener is rebuilt; no delay follows the last attempt.
        for (var x = 0; x < 3; ++x)
        {
            // service might be temporarily busy, do some checks before restarting listener
            if (success = await _serviceListener!.PingAsync()) break;
            if (x < 2) await Task.Delay(1_000);
        }

        if (!success)
        {
            Log.Warn("Failed to ping UI - restarting service listener");
            RestartServiceListener();
        }
    }

    public void RestartServiceListener()
    {
        // The old listener is unhooked before disposal so a shutdown raised while it tears down
        // does not stop the business logic.
        if (_serviceListener != null)
        {
            _serviceListener.OnShutdown -= ShutdownBusinessLogic;
            _serviceListener.Dispose();
        }

        // A fresh listener is created every time; the shutdown handler is attached before Start so
        // an early shutdown event is not missed.
        _serviceListener = _serviceListenerFactory.CreateServiceListener();
        _serviceListener.OnShutdown += ShutdownBusinessLogic;
        _serviceListener.Start();
    }

    /// <summary>
    /// The business logic must be ready and started before the listener is created, and this call
    /// then blocks until the logic task ends.
    /// </summary>
    public async Task RunUntilExit()
    {
        await StartBusinessLogic();
        RestartServiceListener();

        WaitForBusinessLogicThread();
    }
}
