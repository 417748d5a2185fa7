// Stand-in for the VPN driver service and the gateways behind it (see DriverServer): serves the
// Unix socket given by --socket and takes the operator's commands, one a line, on stdin. With
// --gateways it is instead the gateways of a controller data file for the client's proxy mode.
using VpnDriverStub;

if (args is ["--gateways", var dataFile])
{
    using var gateways = GatewayServer.Start(dataFile);
    await Task.Delay(Timeout.Infinite);
}

if (args is not ["--socket", var socketPath])
{
    Console.Error.WriteLine("usage: VpnDriverStub --socket <path> | --gateways <controller data file>");
    return 2;
}

using var server = DriverServer.Start(Path.GetFullPath(socketPath));
Console.WriteLine($"VPN driver stand-in on '{Path.GetFullPath(socketPath)}'; {DriverServer.Commands}");
while (Console.ReadLine() is { } line)
{
    server.Command(line);
}

// Without a console (started in the background) it serves until it is stopped.
await Task.Delay(Timeout.Infinite);
return 0;
