/*
 * Drives the service without a UI window. A configurator connects to the service's Unix socket,
 * sends text commands and reads one answer line for each, while a UiClient on the same socket
 * watches the JSON model until a predicate holds. Each end-to-end test starts its own TestHost, an
 * in-process controller with a data file it writes, and the service. It then sets credentials, a
 * certificate or a profile link through the configurator and waits for the model to show the
 * sign-in or its error. The last two tests call ConfigureParser directly, with no service running.
 */
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Host;
using Shared.Client.Resources;
using Shared.Service.Configurator;
using Xunit;

namespace Shared.Tests;

public class HeadlessTests
{
    /// <summary>
    /// The helpers below treat a JSON null login entry as signed in, and read errorMessage only
    /// from a non-null one.
    /// </summary>
    private static JsonElement Login(JsonElement model) => model.GetProperty("login");

    /// <summary>
    /// Null when the login entry is null; otherwise the errorMessage string, which is itself null
    /// when that property is JSON null.
    /// </summary>
    private static string? LoginError(JsonElement model) =>
        Login(model).ValueKind == JsonValueKind.Null ? null : Login(model).GetProperty("errorMessage").GetString();

    /// <summary>
    /// Signed in needs both conditions: the model names this user, and no login form is pending.
    /// </summary>
    private static bool SignedIn(JsonElement model, string user) =>
        model.GetProperty("username").GetString() == user && Login(model).ValueKind == JsonValueKind.Null;

    /// <summary>
    /// The stand-in with a password user and a certificate user, whose certificate goes to the folder.
    /// </summary>
    private static Task<ControllerStandIn> StartControllerAsync(string certificatesFolder) => ControllerStandIn.StartAsync($$"""
        {
          "identityProviders": [
            { "id": "8a1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a01", "name": "local", "type": "Credentials" },
            { "id": "8a1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a02", "name": "external", "type": "Saml" },
            { "id": "8a1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a03", "name": "card", "type": "Certificate" }
          ],
          "users": [
            { "username": "erin", "password": "erin-pw", "identityProvider": "local", "sites": [ "Lab" ] },
            { "username": "hank", "password": "1234", "identityProvider": "card", "sites": [ "Lab" ] }
          ],
          "sites": [ { "id": "4b0e8a4c-5d6f-4a1b-8c9d-1e2f3a4b5c01", "name": "Lab", "routes": [ "10.30.0.0/16" ], "gateways": [ "gw" ], "entitlements": [ "git" ] } ],
          "gateways": [ { "name": "gw", "host": "127.0.0.1:18553" } ],
          "userCertificatesFolder": {{JsonSerializer.Serialize(certificatesFolder)}}
        }
        """);

    /// <summary>
    /// A configurator on the service socket: one command a line, the answer lines.
    /// </summary>
    private static async Task<string[]> ConfigureAsync(string socketPath, params string[] commands)
    {
        // Each call opens a fresh connection, so commands from separate calls share no connection.
        // The using declarations close writer, reader, stream and socket in reverse order when the
        // method returns.
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath));
        await using var stream = new NetworkStream(socket);
        using var reader = new StreamReader(stream);
        // AutoFlush sends each command line at once. Without it the command would sit in the
        // writer's buffer, and the ReadLineAsync below would wait for an answer that never comes.
        await using var writer = new StreamWriter(stream) { AutoFlush = true };
        var answers = new List<string>();
        // Commands go strictly one at a time: write a line, then read exactly one answer line, so
        // answers[i] belongs to commands[i]. If the service closes the connection, ReadLineAsync
        // gives null, and that null lands in the array despite the null-forgiving operator.
        foreach (var command in commands)
        {
            await writer.WriteLineAsync(command);
            answers.Add((await reader.ReadLineAsync())!);
        }

        return answers.ToArray();
    }

    [Fact]
    public async Task ConfiguredServiceAddsTheProfileSignsInAndReportsAWrongPassword()
    {
        using var host = new TestHost();
        using var controller = await StartControllerAsync(Path.Combine(host.DataFolder, "issued"));
        using var service = host.CreateService();
        await service.StartService();
        // The stored password is wrong, so the sign-in the service makes for the configured link
        // has to end in InvalidPassword.
        Assert.Equal(["ok", "ok"],
            await ConfigureAsync(host.Socket, "credentials erin wrong", "controller-url " + controller.ProfileUrl("local")));
        using var ui = new UiClient(host.Socket);
        // After ready the test only watches the model. No UI call signs in, so the error comes
        // from the service's own attempt with the configured credentials.
        await ui.CallAsync("ready", false);
        Assert.Equal(DisplayMessages.InvalidPassword, LoginError(await ui.ModelAsync(m => LoginError(m) != null)));

        // Only the credentials change here. The test expects the service to sign erin in with them
        // without any further UI call or profile link.
        await ConfigureAsync(host.Socket, "credentials erin erin-pw");
        await ui.ModelAsync(m => SignedIn(m, "erin"));
    }

    /// <summary>
    /// card is the Certificate provider, so hank signs in with the stored certificate. external is
    /// the Saml provider, which the test name calls unanswerable, so the model must show that error
    /// text instead.
    /// </summary>
    [Theory]
    [InlineData("card", "hank", null)]
    [InlineData("external", null, "Identity provider is not supported")]
    public async Task StoredCertificateSignsInAndAnUnanswerableProviderIsReported(string provider, string? user, string? error)
    {
        using var host = new TestHost();
        var issued = Path.Combine(host.DataFolder, "issued");
        using var controller = await StartControllerAsync(issued);
        // The issued folder holds hank.crt and hank.key once StartControllerAsync has returned.
        // The key is read with hank's password 1234 from the data file, and the pair is
        // re-exported as a PKCS#12 file under its own password, p12-pw, for the certificate
        // command.
        var pkcs12 = Path.Combine(issued, "hank.p12");
        using (var certificate = X509Certificate2.CreateFromEncryptedPemFile(Path.Combine(issued, "hank.crt"), "1234",
                   Path.Combine(issued, "hank.key")))
        {
            await File.WriteAllBytesAsync(pkcs12, certificate.Export(X509ContentType.Pkcs12, "p12-pw"));
        }
        using var service = host.CreateService();
        await service.StartService();

        // The certificate command answers ok followed by the user name, hank. The link is
        // configured second, so the certificate is already stored when the profile appears.
        Assert.Equal(["ok hank", "ok"],
            await ConfigureAsync(host.Socket, $"certificate {pkcs12} p12-pw", "controller-url " + controller.ProfileUrl(provider)));
        using var ui = new UiClient(host.Socket);
        await ui.CallAsync("ready", false);
        // The predicate picks its check from the inline data: a signed-in hank for card, or the
        // exact error text for external.
        await ui.ModelAsync(m => user != null ? SignedIn(m, user) : LoginError(m) == error);
    }

    [Fact]
    public async Task ReclaimingControlLetsTheConfiguredProfileBeCreated()
    {
        using var host = new TestHost();
        using var controller = await StartControllerAsync(Path.Combine(host.DataFolder, "issued"));
        // The controller's CA fingerprint is listed as administrator-controlled before the service
        // starts. The instance is discarded because only what it writes into the data folder
        // matters; it must run before CreateService.
        _ = new FileSettingsManager(host.DataFolder) { ProfilesControlledByAdminCollectives = [controller.CaFingerprint] };
        using var service = host.CreateService();
        await service.StartService();
        using var ui = new UiClient(host.Socket);
        await ui.CallAsync("ready", false);

        await ConfigureAsync(host.Socket, "controller-url " + controller.ProfileUrl("local"));
        // With that setting the configured link does not become a profile. The model reports
        // ProfilesControlledByAdmin as the setup error instead.
        await ui.ModelAsync(m => m.GetProperty("setupError").GetString() == DisplayMessages.ProfilesControlledByAdmin);
        // reclaim answers ok, and the link configured earlier then becomes the single profile
        // without controller-url being sent again.
        Assert.Equal(["ok"], await ConfigureAsync(host.Socket, "reclaim"));
        await ui.ModelAsync(m => m.GetProperty("profiles").GetArrayLength() == 1);
    }

    /// <summary>
    /// Every line here must be refused: an unknown word, an empty line, an http link, an https link
    /// with no query, credentials without a password, remove-credentials with an argument, a
    /// certificate file that does not exist, local-computer-store with a word it does not take, and
    /// remove-ca in a fresh data folder with no controller link.
    /// </summary>
    [Theory]
    [InlineData("hello")]
    [InlineData("")]
    [InlineData("controller-url http://127.0.0.1/?identityProviderName=local")]
    [InlineData("controller-url https://127.0.0.1/")]
    [InlineData("credentials erin")]
    [InlineData("remove-credentials now")]
    [InlineData("certificate /nonexistent.p12 pw")]
    [InlineData("local-computer-store maybe")]
    [InlineData("remove-ca")]
    public void WrongCommandsAreAnsweredWithAnError(string command)
    {
        using var host = new TestHost();
        // The parser is built directly on a FileConfiguratorManager and the app's Setup settings,
        // so no service or socket is needed, and Parse returns the answer line itself.
        var parser = new ConfigureParser(new FileConfiguratorManager(host.DataFolder), host.LogicFactory.StatusProvider.AppSettings.Setup);

        Assert.StartsWith("error ", parser.Parse(command));
    }

    [Fact]
    public void SettingsAreShownAndRemovingUndoesThem()
    {
        using var host = new TestHost();
        var configuration = new FileConfiguratorManager(host.DataFolder);
        var parser = new ConfigureParser(configuration, host.LogicFactory.StatusProvider.AppSettings.Setup);
        var secureStorage = new FileSecureStorage(host.DataFolder);
        // Two CA certificates are stored so the test can check that the remove-ca commands below
        // leave neither behind.
        secureStorage.StoreCaCertificate("ctl.example.com", "ca");
        secureStorage.StoreCaCertificate("other.example.com", "ca");
        const string link = "https://ctl.example.com/?identityProviderName=local";

        // A command with no argument reads the setting back: controller-url answers with the link,
        // and credentials with the user name only, without the password. The password is the rest
        // of the line after the user name, so "pass word" keeps its space.
        Assert.Equal(["ok", "ok", "ok " + link, "ok erin"],
            new[] { "controller-url " + link, "credentials erin pass word", "controller-url", "credentials" }.Select(parser.Parse));
        Assert.Equal("pass word", configuration.GetCredentials().Password);
        // A separate FileSettingsManager on the same folder reads the link back as its
        // ControllerUrl setting.
        Assert.Equal(new Uri(link), new FileSettingsManager(host.DataFolder).ControllerUrl);

        // After the removals, both queries answer a bare ok, meaning nothing is set.
        Assert.Equal(["ok", "ok", "ok", "ok", "ok", "ok"],
            new[] { "remove-ca", "remove-ca other.example.com", "remove-credentials", "remove-controller-url", "controller-url", "credentials" }
                .Select(parser.Parse));
        Assert.Null(secureStorage.FetchCaCertificate("ctl.example.com", false));
        Assert.Null(secureStorage.FetchCaCertificate("other.example.com", false));
    }
}
