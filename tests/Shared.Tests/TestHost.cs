using Host;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Factory;

namespace Shared.Tests;

/// <summary>
/// The host's object graph on a fresh data folder, as the start builds it.
/// </summary>
public sealed class TestHost : IDisposable
{
    public TestHost(ClientType clientType = ClientType.Headless)
    {
        DataFolder = Directory.CreateTempSubdirectory("sec-test").FullName;
        var platformTools = new NullPlatformTools();
        LogicFactory = new LogicFactory(new FileSettingsManager(DataFolder), new FileSecureStorage(DataFolder),
            platformTools, new ShortcutHandler(),
            new VpnDriver(new UnixSocketClientCommunicationFactory(Path.Combine(DataFolder, "driver.sock")), platformTools),
            clientType);
    }

    public string DataFolder { get; }

    public LogicFactory LogicFactory { get; }

    public void Dispose() => Directory.Delete(DataFolder, true);
}
