using System.Buffers.Text;
using System.Net.NetworkInformation;
using System.Text.Json;
using Host;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Xunit;
using static Shared.Client.Logic.Components.Session.SessionLogic;

namespace Shared.Tests;

public class VpnTests
{
    /// <summary>
    /// Reads connectionStatus from a UI model snapshot; GetProperty throws if the model has no such
    /// property.
    /// </summary>
    private static string Status(JsonElement model) => model.GetProperty("connectionStatus").GetString()!;

    /// <summary>
    /// Through the start, with both stand-ins: the signed-in user's sites are deployed and their
    /// gateways accept the logins; a stopped driver shows as a loss until it is back; the gateway of
    /// a site that is up is told which sites are down, and an empty list once all are up; a sign-out
    /// takes the sites away and the next user deploys its own.
    /// </summary>
    [Fact]
    public async Task AUsersSitesConnectThroughTheDriverUntilSignOut()
    {
        using var controller = await ControllerStandIn.StartAsync();
        using var host = new TestHost();
        // The driver listens on driver.sock inside the host's data folder, where the host looks
        // for it, and it is created before the service is created and started.
        using var driver = new VpnDriverStandIn(Path.Combine(host.DataFolder, "driver.sock"));
        using var service = host.CreateService();
        await service.StartService();
        using var ui = new UiClient(host.Socket);
        await ui.CallAsync("ready", true);
        await ui.CallAsync("setProvidedUrl", controller.ProfileUrl("local"));

        // Two passes: alice with one site, then bob with two; the second pass shows that the next
        // user deploys its own sites after the first signs out.
        foreach (var (user, sites) in new[] { ("alice", new[] { "Site A" }), ("bob", new[] { "Site A", "Site B" }) })
        {
            // Each pass first waits until the model offers a login, which after the first pass
            // also confirms that the previous logout finished.
            await ui.ModelAsync(m => m.GetProperty("login").ValueKind != JsonValueKind.Null);
            await ui.CallAsync("loginCredentials", user, $"{user}-pw", false, false);
            await ui.ModelAsync(m => Status(m) == "Connected");
            // LoggedIn is sorted first because logins to several sites may arrive in any order;
            // the expected arrays are already in alphabetical order.
            Assert.True(VpnSession.Wait(() => driver.Server.LoggedIn.Order().SequenceEqual(sites)));
            if (user == "alice")
            {
                // Disposing the server stands for a stopped driver; Start then builds a new
                // DriverServer on the same SocketPath and replaces Server.
                driver.Server.Dispose();
                await ui.ModelAsync(m => Status(m) == "Reconnecting");
                driver.Start();
                await ui.ModelAsync(m => Status(m) == "Connected");
                // driver.Server is now the new server, so its LoggedIn only fills if the client
                // logged in again after reconnecting.
                Assert.True(VpnSession.Wait(() => driver.Server.LoggedIn.SequenceEqual(sites)));
            }
            else
            {
                driver.Server.Command("down Site B");
                // Site A's gateway is expected to receive Site B as unreachable; these waits allow
                // 20 seconds instead of the default 10.
                Assert.True(VpnSession.Wait(() => driver.Server.Unreachable.Contains("Site A: [\"Site B\"]"), 20));
                driver.Server.Command("up Site B");
                Assert.True(VpnSession.Wait(() => driver.Server.Unreachable.Contains("Site A: []"), 20));
            }

            await ui.CallAsync("logout");
            // After logout every deployed site must be removed from the driver before the next
            // user signs in.
            Assert.True(VpnSession.Wait(() => driver.Server.Deployed.Count == 0));
        }
    }

    /// <summary>
    /// The gateway refuses an expired (code 5) or unreadable (code 3) claims token, at login or in a
    /// token update; the client then asks for a new claims token or for a refresh.
    /// </summary>
    [Theory]
    [InlineData(false, -60, TokenValidity.Expired)]
    [InlineData(false, null, TokenValidity.Expiring)]
    [InlineData(true, -60, TokenValidity.Expired)]
    public void ARefusedClaimsTokenIsRenewed(bool afterLogin, int? expiresIn, TokenValidity validity)
    {
        // Cases: (false, -60) signs in with a token that expired 60 s ago and expects Expired;
        // (false, null) signs in with a token that has no exp and expects Expiring; (true, -60)
        // logs in with a valid token, then swaps in an expired one.
        using var driver = new VpnDriverStandIn();
        using var session = new VpnSession(driver.SocketPath, "alpha");
        // When afterLogin is set, the first token lasts 3600 s so the login succeeds; the bad
        // token only comes later through SetClaimsToken.
        session.SignIn(afterLogin ? 3600 : expiresIn);
        if (afterLogin)
        {
            Assert.True(session.RunUntil(() => session.Sites.GetConnectedSites() == ConnectedSitesStatus.All));
            session.SetClaimsToken(expiresIn);
        }

        Assert.True(session.RunUntil(() => session.Tokens.ClaimsTokenValidity == validity));
        // The site stays deployed in every case; LoggedIn holds alpha only when the login happened
        // before the bad token arrived.
        Assert.Equal(["alpha"], driver.Server.Deployed);
        Assert.Equal(afterLogin ? ["alpha"] : [], driver.Server.LoggedIn);
    }

    [Fact]
    public void AGatewayMessageReachesTheUserAsAPrompt()
    {
        using var driver = new VpnDriverStandIn();
        using var session = new VpnSession(driver.SocketPath, "alpha");
        Assert.True(session.RunUntil(() => session.Sites.GetConnectedSites() == ConnectedSitesStatus.All));

        driver.Server.Command("send alpha display-message {\"message\":\"Maintenance at noon\",\"actionIdentifier\":\"m1\"}");

        // Wait does not call Process, so this passes only if the message reaches the ActionCenter
        // without the session being pumped.
        Assert.True(VpnSession.Wait(() => session.ActionCenter.GetPendingConsumerActions()
            .OfType<DisplayMessageAction>().Any(action => action.Message == "Maintenance at noon")));
    }

    [Fact]
    public void DriverPauseResumeAndIdleStatusReachTheSession()
    {
        using var driver = new VpnDriverStandIn();
        var platformTools = new RecordingPlatformTools();
        // The driver is built with RecordingPlatformTools so that pause and resume can be seen
        // through the Pause setter.
        using var session = new VpnSession(VpnSession.CreateDriver(driver.SocketPath, platformTools), "alpha");
        uint? idle = null;
        session.VpnDriverLogic.OnNetworkIdleStatus += seconds => idle = seconds;
        Assert.True(session.RunUntil(() => session.Sites.GetConnectedSites() == ConnectedSitesStatus.All));

        driver.Server.Command("pause");
        // Paused stays null until the first set, so waiting for true and then false proves two
        // separate calls arrived.
        Assert.True(VpnSession.Wait(() => platformTools.Paused == true));
        driver.Server.Command("resume");
        Assert.True(VpnSession.Wait(() => platformTools.Paused == false));
        driver.Server.Command("idle 95");
        Assert.True(VpnSession.Wait(() => idle == 95));
    }

    /// <summary>
    /// The session asks for a network check at once (ResetTimeout) when new entitlement tokens
    /// come; that check finds the trusted DNS suffix and suspends, 30 s before the regular one.
    /// </summary>
    [Fact]
    public void ANetworkCheckAskedForAtOnceFindsTheTrustedNetwork()
    {
        // No driver is needed here, so the socket path points nowhere; only the device network
        // logic is exercised.
        using var session = new VpnSession("/nonexistent.sock", "alpha");
        // SignIn sets TrustedNetworkCheckDnsSuffix to corp.example, the suffix that is added
        // later.
        session.SignIn();
        using var network = session.Factory.CreateDeviceNetworkLogic(session.SiteStatusProvider);
        var suspended = false;
        network.OnSuspend += () => suspended = true;
        network.Initialize();
        network.Process(Time.GetTimeInSecondsSinceStart());

        session.Network.Suffixes.Add("corp.example");
        // With the matching suffix present, the regular check is not yet due, so nothing suspends.
        network.Process(Time.GetTimeInSecondsSinceStart());
        Assert.False(suspended);
        // ResetTimeout(0) makes the next Process run the check at once.
        network.ResetTimeout(0);
        network.Process(Time.GetTimeInSecondsSinceStart());
        Assert.True(suspended);
    }

    /// <summary>
    /// Suffixes is returned live by GetFilteredDnsSuffixes, so suffixes added during a test are
    /// seen by the next check; interfaces are the machine's real ones.
    /// </summary>
    private class FakeSystemInformation : ISystemInformationProvider
    {
        public List<string> Suffixes { get; } = new();
        public DeviceInfo DeviceInfo => null!;
        public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => NetworkInterface.GetAllNetworkInterfaces();
        public IEnumerable<string> GetFilteredDnsSuffixes() => Suffixes;
        public int GetUserSecondsIdle() => 0;
        public void SetWebInformation(string locale, string os, string deviceId, object browser) { }
    }

    /// <summary>
    /// Records what the driver writes to the write-only Pause property; ShouldIBeRunning always
    /// reports true.
    /// </summary>
    private class RecordingPlatformTools : IPlatformTools
    {
        public bool? Paused { get; private set; }
        public bool ShouldIBeRunning => true;
        public bool Pause { set => Paused = value; }
        public void ClearCookies() { }
    }

    /// <summary>
    /// One signed-in session's VPN part as SessionLogic builds it from ConnectedLogicFactory, with
    /// tokens for the given sites (each with one gateway "gw-site").
    /// </summary>
    private sealed class VpnSession : IDisposable
    {
        /// <summary>
        /// Each session gets its own temporary folder for FileSecureStorage; Dispose deletes it
        /// recursively.
        /// </summary>
        private readonly string _dataFolder = Directory.CreateTempSubdirectory("vpn-test").FullName;
        private readonly string[] _sites;
        private readonly FileSecureStorage _storage;
        private readonly CertificateProvider _certificates;

        public VpnSession(string driverSocket, params string[] sites)
            : this(CreateDriver(driverSocket, new NullPlatformTools()), sites)
        {
        }

        /// <summary>
        /// Tokens and Network are property initializers, so they already exist when the constructor
        /// body hands them to CertificateProvider and the factory.
        /// </summary>
        public VpnSession(VpnDriver vpnDriver, params string[] sites)
        {
            _sites = sites;
            _storage = new FileSecureStorage(_dataFolder);
            _certificates = new CertificateProvider(_storage, Tokens);
            ActionCenter = new ActionCenter(new ShortcutHandler());
            Factory = new ConnectedLogicFactory(ActionCenter, null!, Tokens, _certificates, new DeviceClaimsHandler(),
                vpnDriver, Network, new Debug.LogPackageHandler());
            // The same LoginData goes to the site status provider and to the user-action
            // life-cycle logic.
            var loginData = new LoginData();
            SiteStatusProvider = Factory.CreateSiteStatusProvider(loginData);
            VpnDriverLogic = Factory.CreateVpnDriverLogic(SiteStatusProvider);
            Sites = Factory.CreateSitesLogic(Tokens, Factory.CreateUserActionLifeCycleLogic(loginData), SiteStatusProvider);
        }

        public ConnectedLogicFactory Factory { get; }
        public FakeSystemInformation Network { get; } = new();

        public TokenProvider Tokens { get; } = new();
        public ActionCenter ActionCenter { get; }
        public SiteStatusProvider SiteStatusProvider { get; }
        public VpnDriverLogic VpnDriverLogic { get; }
        public SitesLogic Sites { get; }

        /// <summary>
        /// Wraps the socket path in a Unix socket client factory; both constructors of VpnSession
        /// end up here.
        /// </summary>
        public static VpnDriver CreateDriver(string socket, IPlatformTools platformTools) =>
            new(new UnixSocketClientCommunicationFactory(socket), platformTools);

        /// <summary>
        /// Polls done every 50 ms on the calling thread; it is checked before the deadline, so a
        /// condition that already holds returns at once, and a timeout returns false rather than
        /// throwing.
        /// </summary>
        public static bool Wait(Func<bool> done, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }

                Thread.Sleep(50);
            }

            return true;
        }

        /// <summary>
        /// The claims token, the VPN certificate and the entitlement tokens, as a sign-in leaves them.
        /// </summary>
        public void SignIn(int? claimsExpiresIn = 3600)
        {
            SetClaimsToken(claimsExpiresIn);
            // Stores the literal certificate value under "user" so that RetrieveVpnCertificate can
            // load it next.
            _storage.StoreClientCertificate("user", "pkcs12");
            _certificates.RetrieveVpnCertificate(null!, _storage, "user");
            var later = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
            Tokens.AuthorizationData = TokenParser.ParseAuthorizationData(new AuthorizationResponseContract
            {
                TrustedNetworkCheckDnsSuffix = "corp.example",
                EntitlementTokens = _sites.Select((site, i) => Jwt(new
                {
                    jti = $"ent-{site}", exp = later, allocatedIpv4 = $"10.0.0.{i + 2}",
                    site = new { id = site, name = site, apiVersion = 1, gateways = new[] { new { name = $"gw-{site}", host = "localhost:8443", weight = 1 } } }
                })).ToList()
            });
        }

        /// <summary>
        /// A claims token expiring in the given seconds; without them it has no expiry at all.
        /// </summary>
        public void SetClaimsToken(int? expiresIn)
        {
            // The jti embeds expiresIn, so 3600, -60 and null give claims-3600, claims--60 and
            // claims-, which keeps a replacement token distinct from the first.
            var claims = new Dictionary<string, object> { ["jti"] = $"claims-{expiresIn}", ["distinguishedName"] = "CN=user" };
            if (expiresIn is { } seconds)
            {
                // A negative value puts exp in the past, so -60 gives a token that expired a
                // minute ago.
                claims["exp"] = DateTimeOffset.UtcNow.AddSeconds(seconds).ToUnixTimeSeconds();
            }

            // Only the claims token carries data; every other AuthenticationData argument is an
            // empty, null, zero or false default.
            Tokens.AuthenticationData = new AuthenticationData(TokenParser.ParseClaimsToken(Jwt(claims)),
                new(), new(), null, new(), new(), false, false, null, 0, false);
        }

        /// <summary>
        /// Runs the session's VPN part as SessionLogic.ProcessSubLogicAsync does, until done.
        /// </summary>
        public bool RunUntil(Func<bool> done)
        {
            // Signs in with defaults only when no test has done so, so a token set earlier by
            // SignIn is kept.
            if (Tokens.AuthorizationData == null)
            {
                SignIn();
            }

            // Every poll uses one timestamp: process the driver logic, take any site list change
            // from the status provider, then synchronize sites with it.
            return Wait(() =>
            {
                var now = Time.GetTimeInSecondsSinceStart();
                VpnDriverLogic.Process(now);
                var changed = SiteStatusProvider.GetSitesOnChange(out var sites);
                Sites.SynchronizeSites(sites, changed, now);
                return done();
            });
        }

        public void Dispose()
        {
            // Components are disposed before the data folder they may use is deleted.
            Sites.Dispose();
            SiteStatusProvider.Dispose();
            VpnDriverLogic.Dispose();
            Directory.Delete(_dataFolder, true);
        }

        /// <summary>
        /// Builds a three-part token: a fixed header, the payload serialized to JSON and
        /// Base64Url-encoded, and the fixed text sig in place of a signature.
        /// </summary>
        private static string Jwt(object payload) =>
            $"e30.{Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload))}.sig";
    }
}
