using ControllerStub;

namespace Shared.Tests;

/// <summary>
/// The controller stand-in, in-process on a free port, serving a data file of the test's own (by
/// default a copy of the sample stubs/Controller/controller.json).
/// </summary>
public sealed class ControllerStandIn : IDisposable
{
    private readonly string _dataFile;

    private ControllerStandIn(ControllerServer server, string dataFile)
    {
        Server = server;
        _dataFile = dataFile;
    }

    public ControllerServer Server { get; }

    /// <summary>
    /// https://127.0.0.1:port/
    /// </summary>
    public string Url => Server.Url;

    public string CaFingerprint => Server.Certificates.CaFingerprint;

    /// <summary>
    /// dataJson is the controller.json content (camelCase); null takes the sample.
    /// </summary>
    public static async Task<ControllerStandIn> StartAsync(string? dataJson = null)
    {
        var dataFile = Path.GetTempFileName();
        await File.WriteAllTextAsync(dataFile,
            dataJson ?? await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "controller.json")));
        return new ControllerStandIn(await ControllerServer.StartAsync(new ControllerOptions(0, dataFile)), dataFile);
    }

    /// <summary>
    /// The profile link for one of the data file's identity providers.
    /// </summary>
    public string ProfileUrl(string identityProviderName) => Server.ProfileUrl(identityProviderName);

    public void Dispose()
    {
        Server.Dispose();
        File.Delete(_dataFile);
    }
}
