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

    /// <summary>
    /// While set, it stops answering: every connection is dropped, as by a controller that is down.
    /// </summary>
    public bool Paused { get; set; }

    public string? UpdateUrl => UpdateEndpoints.Url(_app, Data);

    public static async Task<ControllerServer> StartAsync(ControllerOptions options)
    {
        var data = ControllerData.Load(options.DataFile);
        var certificates = new ControllerCertificates();

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, options.Port,
            listen => listen.UseHttps(certificates.Server)));
        if (data.ClientUpdate != null)
        {
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, data.ClientUpdate.Port));
        }

        var app = builder.Build();
        ControllerServer? server = null;
        app.Use(async (context, next) =>
        {
            if (server?.Paused == true)
            {
                context.Abort();
                return;
            }

            await next();
        });
        ProfileEndpoints.Map(app, data, certificates);
        SignInEndpoints.Map(app, data, certificates);
        Otp.OtpEndpoints.Map(app, data, certificates);
        UpdateEndpoints.Map(app, data);
        await app.StartAsync();

        return server = new ControllerServer(app, data, certificates, new Uri(app.Urls.First(url => url.StartsWith("https:"))).Port);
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
