using Shared.Client.DeviceClaims;
using Shared.Debug;

namespace Host;

/// <summary>
/// The start's options: the mode, the data folder, the UI socket, the VPN driver's socket and the client type
/// (null for the mode's own); with `--driver proxy` the sites run through the in-process local proxy (proxy mode).
/// </summary>
public record HostOptions(string Mode, string DataFolder, string Socket, string DriverSocket, LogLevel LogLevel,
    ClientType? ClientType, bool ProxyMode)
{
    public const string Usage =
        "usage: host service|app [--data <folder>] [--socket <path>] [--driver <path>|proxy] [--log-level <level>]" +
        " [--client-type <type>]";

    public static HostOptions? Parse(string[] args)
    {
        if (args.Length == 0 || args[0] is not ("service" or "app"))
        {
            return null;
        }

        var data = Path.GetFullPath("data");
        string? socket = null;
        string? driver = null;
        var level = LogLevel.Debug;
        ClientType? clientType = null;
        for (var i = 1; i < args.Length; i++)
        {
            if (i + 1 >= args.Length)
            {
                return null;
            }

            var value = args[++i];
            switch (args[i - 1])
            {
                case "--data": data = Path.GetFullPath(value); break;
                case "--socket": socket = value; break;
                case "--driver": driver = value; break;
                case "--log-level" when Enum.TryParse<LogLevel>(value, true, out var parsed): level = parsed; break;
                case "--client-type" when Enum.TryParse<ClientType>(value, true, out var type): clientType = type; break;
                default: return null;
            }
        }

        return new HostOptions(args[0], data, Path.GetFullPath(socket ?? Path.Combine(data, "ui.sock")),
            Path.GetFullPath(driver ?? Path.Combine(data, "driver.sock")), level, clientType, driver == "proxy");
    }
}
