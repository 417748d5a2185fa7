// Stand-in for the controller server: HTTPS on 127.0.0.1 with the CA it makes at start, answering
// from its data file.
using System.Net;

namespace ControllerStub;

public sealed class ControllerServer : IAsyncDisposable, IDisposable
{
    private readonly WebApplication _app;

    private ControllerServer(WebApplication app, ControllerData data, ControllerCertificates certificates, int port)
    {
        _app = app;
        Data = data;
        Certificates = certificates;
        Port = port;
    }

    public ControllerData Data { get; }

    public ControllerCertificates Certificates { get; }

    public int Port { get; }

    public string Url => $"https://127.0.0.1:{Port}/";

    public static async Task<ControllerServer> StartAsync(ControllerOptions options)
    {
        var data = ControllerData.Load(options.DataFile);
        var certificates = new ControllerCertificates();

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, options.Port,
            listen => listen.UseHttps(certificates.Server)));
        var app = builder.Build();
        ProfileEndpoints.Map(app, data, certificates);
        SignInEndpoints.Map(app, data, certificates);
        await app.StartAsync();

        return new ControllerServer(app, data, certificates, new Uri(app.Urls.First()).Port);
    }

    /// <summary>
    /// The profile link a client adds for one identity provider.
    /// </summary>
    public string ProfileUrl(string identityProviderName) =>
        $"{Url}?caFingerprint={Certificates.CaFingerprint}&identityProviderName={Uri.EscapeDataString(identityProviderName)}";

    /// <summary>
    /// Until Ctrl+C or SIGTERM.
    /// </summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
