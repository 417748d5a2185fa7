using System.Runtime.InteropServices;
using Host;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Proxy;
using Shared.Service;

// The start: `service` runs the service with its UI/configurator socket, `app` the per-user app.
var options = HostOptions.Parse(args);
if (options is null)
{
    Console.Error.WriteLine(HostOptions.Usage);
    return 2;
}

Directory.CreateDirectory(options.DataFolder);
Log.Initialize(Path.Combine(options.DataFolder, "logs"));
Log.Level = options.LogLevel;

IPlatformTools platformTools = new NullPlatformTools();
var settingsManager = new FileSettingsManager(options.DataFolder);
var secureStorage = new FileSecureStorage(options.DataFolder);
IVpnDriver vpnDriver = options.ProxyMode
    ? new ProxyVpnDriver(new FileProxyAutoConfig(options.DataFolder))
    : new VpnDriver(new UnixSocketClientCommunicationFactory(options.DriverSocket), platformTools);

if (options.Mode == "app")
{
    App.RegisterAppExceptionHandler();
}

var logicFactory = new LogicFactory(settingsManager, secureStorage, platformTools, new ShortcutHandler(), vpnDriver,
    options.ClientType ?? (options.Mode == "service" ? ClientType.Headless : ClientType.Desktop));

// A service manager's stop (SIGTERM) and Ctrl+C stop the logic, so the start below returns and disposes in order.
void Stop(PosixSignalContext context)
{
    context.Cancel = true;
    logicFactory.StatusProvider.Shutdown();
}

using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);

if (options.Mode == "service")
{
    using var service = new ServiceApp(logicFactory.StatusProvider,
        new UnixSocketServerCommunicationFactory(options.Socket), new FileConfiguratorManager(options.DataFolder),
        platformTools, logicFactory, options.DataFolder);
    await service.StartService(true);
}
else
{
    using var app = new App(logicFactory,
        new UnixSocketServiceListenerFactory(options.Socket, logicFactory.StatusProvider));
    // SIGHUP runs the UI listener's health check, which rebuilds the listener when the UI cannot be reached.
    using var onHangup = PosixSignalRegistration.Create(PosixSignal.SIGHUP, context =>
    {
        context.Cancel = true;
        _ = app.RestartServiceListenerIfNeededAsync();
    });
    await app.RunUntilExit();
}

Log.Info("Process ended.");
return 0;
