// Stand-in for the controller server: where it listens and which data file it serves.
namespace ControllerStub;

/// <summary>
/// Port 0 takes a free port.
/// </summary>
public record ControllerOptions(int Port, string DataFile)
{
    public const int DefaultPort = 18443;

    public const string Usage = "usage: ControllerStub [--port <port>] [--data <controller.json>]";

    public static ControllerOptions? Parse(string[] args)
    {
        var port = DefaultPort;
        var data = Path.Combine(AppContext.BaseDirectory, "controller.json");
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port" when int.TryParse(args[i + 1], out var parsed): port = parsed; break;
                case "--data": data = Path.GetFullPath(args[i + 1]); break;
                default: return null;
            }
        }

        return args.Length % 2 == 0 ? new ControllerOptions(port, data) : null;
    }
}
