/*
 * Builds the logic factory and service over one data folder, in the way the start does, with every
 * socket and file inside that folder. A host made without a folder creates a temporary one and
 * deletes it on Dispose; a host given a folder never deletes it, which lets a second host restart
 * on the first one's files. CreateService and CreateApp share one LogicFactory and the ui.sock
 * path.
 */
using Host;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Factory;
using Shared.Proxy;
using Shared.Service;

namespace Shared.Tests;

/// <summary>
/// The host's object graph on a fresh data folder (or a given one, for a restart), as the start builds it.
/// </summary>
public sealed class TestHost : IDisposable
{
    private readonly NullPlatformTools _platformTools = new();
    /// <summary>
    /// True only for a folder this host created, which Dispose then deletes.
    /// </summary>
    private readonly bool _ownsDataFolder;

    /// <summary>
    /// proxyMode: as the start's `--driver proxy`.
    /// </summary>
    public TestHost(ClientType clientType = ClientType.Headless, string? dataFolder = null, bool proxyMode = false)
    {
        _ownsDataFolder = dataFolder == null;
        // Reached with a folder of its own only when none was given.
        DataFolder = dataFolder ?? Directory.CreateTempSubdirectory("sec-test").FullName;
        LogicFactory = new LogicFactory(new FileSettingsManager(DataFolder), new FileSecureStorage(DataFolder),
            _platformTools, new ShortcutHandler(),
            proxyMode
                ? new ProxyVpnDriver(new FileProxyAutoConfig(DataFolder))
                : new VpnDriver(new UnixSocketClientCommunicationFactory(Path.Combine(DataFolder, "driver.sock")), _platformTools),
            clientType);
    }

    public string DataFolder { get; }

    public string Socket => Path.Combine(DataFolder, "ui.sock");

    public LogicFactory LogicFactory { get; }

    /// <summary>
    /// Every service created here listens on the same ui.sock, so only one at a time can serve it.
    /// </summary>
    public ServiceApp CreateService() => new(LogicFactory.StatusProvider,
        new UnixSocketServerCommunicationFactory(Socket), new FileConfiguratorManager(DataFolder), _platformTools,
        LogicFactory, DataFolder);

    public App CreateApp() => new(LogicFactory, new UnixSocketServiceListenerFactory(Socket, LogicFactory.StatusProvider));

    public void Dispose()
    {
        if (_ownsDataFolder)
        {
            // Recursive, so the certificates, settings and sockets under the folder go with it.
            Directory.Delete(DataFolder, true);
        }
    }
}
