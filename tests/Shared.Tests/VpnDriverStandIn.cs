using VpnDriverStub;

namespace Shared.Tests;

/// <summary>
/// The VPN driver stand-in, in-process on a socket of its own; it can be stopped and started again.
/// </summary>
public sealed class VpnDriverStandIn : IDisposable
{
    /// <summary>
    /// socketPath null takes a new one (a test host looks for driver.sock in its data folder).
    /// </summary>
    public VpnDriverStandIn(string? socketPath = null)
    {
        SocketPath = socketPath ?? Path.Combine(Path.GetTempPath(), $"vpn-{Guid.NewGuid():N}.sock");
        Start();
    }

    public string SocketPath { get; }

    public DriverServer Server { get; private set; } = null!;

    public void Start() => Server = DriverServer.Start(SocketPath);

    public void Dispose() => Server.Dispose();
}
