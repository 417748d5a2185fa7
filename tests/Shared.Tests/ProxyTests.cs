using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Host;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Proxy;
using VpnDriverStub;
using Xunit;

namespace Shared.Tests;

/// <summary>
/// The proxy's ports (3128, 3198 and on) are the code's: its tests run one at a time.
/// </summary>
[CollectionDefinition("Proxy ports", DisableParallelization = true)]
public class ProxyPortsCollection
{
}

/// <summary>
/// The deployment and site classes below join this collection as well, so xunit never runs any of
/// the three alongside another.
/// </summary>
[Collection("Proxy ports")]
public class ProxyTests
{
    private const string SiteAPac = "isInNet(ip, \"10.10.0.0\", \"255.255.0.0\")";
    private const string SiteBPac = "isInNet(ip, \"10.20.0.0\", \"255.255.0.0\")";

    /// <summary>
    /// Through the start in proxy mode, with the controller and the gateways: the PAC script sends the user's site
    /// domains and routes to the proxy, each site's gateway accepts the login, and a sign-out takes it all away.
    /// </summary>
    [Fact]
    public async Task AUsersSitesRunThroughTheLocalProxyUntilSignOut()
    {
        var dataFile = Path.GetTempFileName();
        await File.WriteAllTextAsync(dataFile, ControllerData(FreePort(), FreePort()));
        using var controller = await ControllerStandIn.StartAsync(await File.ReadAllTextAsync(dataFile));
        using var gateways = GatewayServer.Start(dataFile);
        using var host = new TestHost(proxyMode: true);
        using var service = host.CreateService();
        await service.StartService();
        using var ui = new UiClient(host.Socket);
        // The UI reports ready, then hands over the profile link of the data file's "local"
        // provider. The loop below then waits for the login form this produces.
        await ui.CallAsync("ready", true);
        await ui.CallAsync("setProvidedUrl", controller.ProfileUrl("local"));
        // The service writes its OS proxy settings in the host's data folder. Reading them back
        // gives the PAC URL, and after sign-out an empty URL.
        var proxySettings = new FileProxyAutoConfig(host.DataFolder);

        // Bob signs in first with both sites, then alice with only Site A. This matches the users
        // in ControllerData and shows that bob's Site B does not outlast his sign-out.
        foreach (var (user, sites) in new[] { ("bob", new[] { "Site A", "Site B" }), ("alice", new[] { "Site A" }) })
        {
            // Each round starts only once the model offers a login again; in the second round,
            // that happens after the previous logout.
            await ui.ModelAsync(m => m.GetProperty("login").ValueKind != JsonValueKind.Null);
            // The password is "<user>-pw", as the data file gives it.
            await ui.CallAsync("loginCredentials", user, $"{user}-pw", false, false);
            // All() holds on an empty sites array, so the gateway check below confirms that the
            // expected sites really came up.
            await ui.ModelAsync(m => m.GetProperty("connectionStatus").GetString() == "Connected" &&
                                     m.GetProperty("sites").EnumerateArray().All(site => site.GetProperty("state").GetString() == "up"));
            // Order() makes the check independent of the order the sessions logged in. The
            // expected arrays are already written in sorted order.
            Assert.True(Wait(() => gateways.LoggedIn.Order().SequenceEqual(sites)));

            var pac = await new HttpClient().GetStringAsync(proxySettings.GetOsProxyConfig().AutoConfigUrl);
            // Site A's search domain becomes a dnsDomainIs test with a leading dot, for either
            // user.
            Assert.Contains("dnsDomainIs(host, \".a.corp.example\")", pac);
            Assert.Contains(SiteAPac, pac);
            // "b.corp.example" appears only through Site B's
            // "dns.server.10.20.0.53.b.corp.example" search domain. So, like Site B's route, it
            // must show only in bob's PAC.
            Assert.Equal(user == "bob", pac.Contains("b.corp.example"));
            Assert.Equal(user == "bob", pac.Contains(SiteBPac));

            await ui.CallAsync("logout");
            // Sign-out must close every gateway connection and clear the OS proxy URL before the
            // next user signs in.
            Assert.True(Wait(() => gateways.Connected.Count == 0 && proxySettings.GetOsProxyConfig().AutoConfigUrl == ""));
        }

        File.Delete(dataFile);
    }

    /// <summary>
    /// Binding port 0 lets the OS choose an unused loopback port. The listener is stopped before
    /// returning, so the caller can bind the number itself.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Polls every 50 ms and checks done at least once, even with seconds at 0. With the default of
    /// 10 s, that is about 200 checks. It returns false on timeout instead of throwing, so callers
    /// wrap it in Assert.True.
    /// </summary>
    internal static bool Wait(Func<bool> done, int seconds = 10)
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
    /// With $$, single braces stay literal JSON and only {{...}} interpolates, here the two gateway
    /// ports. Alice gets Site A and bob gets Sites A and B. Site B's search domain uses the
    /// "dns.server.&lt;server&gt;.&lt;domain&gt;" form.
    /// </summary>
    internal static string ControllerData(int gatewayAPort, int gatewayBPort) => $$"""
        {
          "identityProviders": [ { "id": "6f1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a01", "name": "local", "type": "Credentials" } ],
          "users": [
            { "username": "alice", "password": "alice-pw", "identityProvider": "local", "sites": [ "Site A" ] },
            { "username": "bob", "password": "bob-pw", "identityProvider": "local", "sites": [ "Site A", "Site B" ] }
          ],
          "dnsServers": [ "10.10.0.53" ],
          "sites": [
            { "id": "2b0e8a4c-5d6f-4a1b-8c9d-1e2f3a4b5c01", "name": "Site A", "routes": [ "10.10.0.0/16" ], "gateways": [ "gw-a" ],
              "entitlements": [ "web" ], "dnsSearchDomains": [ "a.corp.example" ] },
            { "id": "2b0e8a4c-5d6f-4a1b-8c9d-1e2f3a4b5c02", "name": "Site B", "routes": [ "10.20.0.0/16" ], "gateways": [ "gw-b" ],
              "entitlements": [ "ssh" ], "dnsSearchDomains": [ "dns.server.10.20.0.53.b.corp.example" ] }
          ],
          "gateways": [ { "name": "gw-a", "host": "127.0.0.1:{{gatewayAPort}}" }, { "name": "gw-b", "host": "127.0.0.1:{{gatewayBPort}}" } ]
        }
        """;
}

/// <summary>
/// The driver and device on their own: how a deployment becomes gateways, routes, DNS and the PAC script.
/// </summary>
[Collection("Proxy ports")]
public sealed class ProxyDeploymentTests : IDisposable
{
    /// <summary>
    /// xunit builds a new instance for each test, so every test gets its own temp folder, ports,
    /// data file, gateways and driver.
    /// </summary>
    private readonly string _dataFolder = Directory.CreateTempSubdirectory("proxy-test").FullName;
    private readonly int[] _ports = [ProxyTests.FreePort(), ProxyTests.FreePort()];
    private readonly string _dataFile = Path.GetTempFileName();
    private readonly GatewayServer _gateways;
    private readonly ProxyVpnDriver _driver;

    /// <summary>
    /// Connect comes before any test calls SynchronizeSiteConfig. The driver writes its PAC
    /// settings into the test's own folder.
    /// </summary>
    public ProxyDeploymentTests()
    {
        File.WriteAllText(_dataFile, ProxyTests.ControllerData(_ports[0], _ports[1]));
        _gateways = GatewayServer.Start(_dataFile);
        _driver = new ProxyVpnDriver(new FileProxyAutoConfig(_dataFolder));
        _driver.Connect();
    }

    /// <summary>
    /// The driver is undeployed before the gateways stop and before the folder it writes into is
    /// deleted, together with everything inside.
    /// </summary>
    public void Dispose()
    {
        _driver.UnDeploy();
        _gateways.Dispose();
        File.Delete(_dataFile);
        Directory.Delete(_dataFolder, true);
    }

    /// <summary>
    /// Waits for a non-empty PAC URL, then uses that URL's port to find the proxy state serving it.
    /// The ! assumes such a proxy exists once the URL is set.
    /// </summary>
    private SdpProxyWrapper.ProxyState Proxy
    {
        get
        {
            Assert.True(ProxyTests.Wait(() => new FileProxyAutoConfig(_dataFolder).GetOsProxyConfig().AutoConfigUrl != ""));
            var url = new Uri(new FileProxyAutoConfig(_dataFolder).GetOsProxyConfig().AutoConfigUrl);
            return SdpProxyWrapper.ServingPac(url.Port)!;
        }
    }

    private static Site Site(string name, int port, string? ip6 = null, List<string>? routes = null, List<string>? excluded = null) =>
        new(name, "100.64.0.2", ip6, [new Gateway("gw", $"127.0.0.1:{port}", "tls", 1)], [], false,
            routes ?? ["10.10.0.0/16"], excluded ?? [], null);

    /// <summary>
    /// A route goes to the proxy only for an address family the site was given, and never inside its excluded
    /// routes; only IPv4 DNS servers are kept, and "dns.server.&lt;server&gt;.&lt;domain&gt;" entries become search
    /// domains and the DNS rewriter's.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("fd00::2", true)]
    public void RoutesAndDNSAreDeployedByTheirAddressFamily(string? ip6, bool ip6Routed)
    {
        _driver.SynchronizeSiteConfig(new SiteConfig(
            [Site("Site A", _ports[0], ip6, ["10.10.0.0/16", "fd00:10::/32"], ["10.10.5.0/24"])], "p12", "ca")
        {
            DnsServers = ["10.10.0.53", "fd00::53"],
            SearchDomains = ["a.corp.example", "dns.server.10.10.0.54.lab.example", "dns.server.fd00::54.v6.example"]
        });

        Assert.True(ProxyTests.Wait(() => SdpProxyWrapper.Pac(Proxy).Contains(
            "!(isInNet(ip, \"10.10.5.0\", \"255.255.255.0\")) && (isInNet(ip, \"10.10.0.0\", \"255.255.0.0\")")));
        // The IPv6 route shows as isInNetEx with its CIDR only in the case where the site has the
        // address fd00::2.
        Assert.Equal(ip6Routed, SdpProxyWrapper.Pac(Proxy).Contains("isInNetEx(ip, \"fd00:10::/32\")"));
        Assert.Equal(new[] { "10.10.0.53" }, Proxy.DnsServers);
        // Each dns.server entry contributes the domain after its server:
        // "dns.server.10.10.0.54.lab.example" gives "lab.example". The IPv6 entry still yields
        // "v6.example", even though its server is dropped from DnsServers.
        Assert.Equal(new[] { "a.corp.example", "lab.example", "v6.example" }, Proxy.DnsSearchDomains);
        Assert.Equal("dns.server.10.10.0.54.lab.example,dns.server.fd00::54.v6.example", Proxy.DnsRewriterDomains);
    }

    [Fact]
    public void ANewDeploymentClosesTheTunnelsOfTheOldOne()
    {
        // The first deployment must be connected before the second, so the switch to Site B on the
        // other port is what gets tested.
        _driver.SynchronizeSiteConfig(new SiteConfig([Site("Site A", _ports[0])], "p12", "ca"));
        Assert.True(ProxyTests.Wait(() => _gateways.Connected.SequenceEqual(["Site A"])));

        _driver.SynchronizeSiteConfig(new SiteConfig([Site("Site B", _ports[1], routes: ["10.20.0.0/16"])], "p12", "ca"));

        Assert.True(ProxyTests.Wait(() => _gateways.Connected.SequenceEqual(["Site B"])));
        Assert.DoesNotContain("10.10.0.0", SdpProxyWrapper.Pac(Proxy));
    }

    /// <summary>
    /// A deployment after a sign-out that fails to write this machine's proxy settings is deployed whole by the next
    /// synchronization of the same config.
    /// </summary>
    [Fact]
    public void AFailedDeploymentIsDeployedAgain()
    {
        var config = new SiteConfig([Site("Site A", _ports[0])], "p12", "ca");
        _driver.SynchronizeSiteConfig(config);
        // A sign-out followed by a fresh connect, before the same config object is synchronized
        // again.
        _driver.UnDeploy();
        _driver.Connect();
        // A directory at the settings file's ".tmp" name is expected to make the driver's write
        // throw UnauthorizedAccessException.
        var blocked = Directory.CreateDirectory(Path.Combine(_dataFolder, FileProxyAutoConfig.FileName + ".tmp"));

        Assert.Throws<UnauthorizedAccessException>(() => _driver.SynchronizeSiteConfig(config));
        blocked.Delete();
        // The config equals the one that failed, yet it must be deployed whole: the driver ends in
        // sync and the PAC URL is set again.
        _driver.SynchronizeSiteConfig(config);

        Assert.False(_driver.OutOfSync);
        Assert.NotEqual("", new FileProxyAutoConfig(_dataFolder).GetOsProxyConfig().AutoConfigUrl);
    }

    /// <summary>
    /// With no gateway listening, or none named, the deployment returns once the site has failed, and the site shows so.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ADeploymentReturnsWhenNoGatewayAnswers(bool gatewayNamed)
    {
        Sites? reported = null;
        _driver.OnSiteStatusChanged += (sites, _, _) => reported = sites;
        // FreePort leaves nothing listening on the port, so the gateway cannot be reached. The
        // false case goes further and removes the gateway entirely.
        var site = Site("Site C", ProxyTests.FreePort());
        if (!gatewayNamed)
        {
            site.Gateways.Clear();
        }

        // Running the deployment on a task lets the test give up after 10 s instead of hanging if
        // it never returns.
        var deploy = Task.Run(() => _driver.SynchronizeSiteConfig(new SiteConfig([site], "p12", "ca")));

        Assert.True(deploy.Wait(TimeSpan.FromSeconds(10)));
        // The ! relies on OnSiteStatusChanged having fired during the deployment.
        Assert.Equal(Vpn.VpnErrorCode.ConnectionFailed, reported!.Statuses!["Site C"].VpnErrorCode);
        Assert.False(_driver.OutOfSync);
    }
}

/// <summary>
/// A site's control packets from its gateway, on a device of its own (on free ports) deployed to the gateway stand-in.
/// </summary>
[Collection("Proxy ports")]
public sealed class ProxySiteTests : IDisposable
{
    private readonly int _pacPort = ProxyTests.FreePort();
    private readonly string _dataFile = Path.GetTempFileName();
    private readonly GatewayServer _gateways;
    private readonly ProxyVpnDevice _device;

    public ProxySiteTests()
    {
        var port = ProxyTests.FreePort();
        File.WriteAllText(_dataFile, ProxyTests.ControllerData(port, ProxyTests.FreePort()));
        _gateways = GatewayServer.Start(_dataFile);
        _device = new ProxyVpnDevice(null, "localhost", (ushort)ProxyTests.FreePort(), (ushort)_pacPort, 1);
        var site = new Site("Site A", "100.64.0.2", null, [new Gateway("gw", $"127.0.0.1:{port}", "tls", 1)], [], true,
                            ["10.10.0.0/16"], [], null);
        _device.Deploy(Utility.Json.Serializer.ToJson(new SiteConfig([site], "p12", "ca").ConvertToVpnDeployment()), "p12", "ca");
        Assert.True(ProxyTests.Wait(() => Proxy.Routes.Count == 1));
    }

    public void Dispose()
    {
        _device.Logout();
        _gateways.Dispose();
        File.Delete(_dataFile);
    }

    /// <summary>
    /// The device serves its PAC on _pacPort, so the proxy state is found through that port.
    /// </summary>
    private SdpProxyWrapper.ProxyState Proxy => SdpProxyWrapper.ServingPac(_pacPort)!;

    /// <summary>
    /// The proxy state's only gateway key is the VPN id that finds the device's site. Single throws
    /// if there is not exactly one.
    /// </summary>
    private VpnProxySite Site => _device.GetProxySiteByVpnId(Proxy.Gateways.Keys.Single())!;

    /// <summary>
    /// A message larger than a packet comes in fragments, cut as SendTo cuts them, and is passed on whole.
    /// </summary>
    [Fact]
    public void AMessageInFragmentsIsPassedOnWhole()
    {
        string? received = null;
        _device.OnControlChannelMessageReceived += (_, message) => received = message.ToJsonString();
        // Four bytes of brackets and quotes plus the x's make 2 × 65529 + 3 bytes, which arrive as
        // fragments of 65529, 65529 and 3 bytes.
        var message = "[\"" + new string('x', 2 * 65529 + 3 - 4) + "\"]";
        var data = System.Text.Encoding.UTF8.GetBytes(message);

        for (var sent = 0; sent < data.Length; sent += 65529)
        {
            var length = Math.Min(65529, data.Length - sent);
            var rest = data.Length - sent - length;
            // The length field counts the six header bytes after it plus the payload, so a full
            // chunk gives 65529 + 6 = 65535, the 16-bit maximum. The last four header bytes are
            // the big-endian count still to come: 65532, then 3, then 0.
            byte[] fragment = [0xFA, 8, (byte)((length + 6) >> 8), (byte)(length + 6), 7, 0,
                               (byte)(rest >> 24), (byte)(rest >> 16), (byte)(rest >> 8), (byte)rest, .. data[sent..(sent + length)]];
            Site.HandleControlPacket(fragment, fragment.Length, true);
        }

        Assert.Equal(message, received);
    }

    /// <summary>
    /// A route the gateway sends that is also a static route stays when the gateway no longer sends it.
    /// </summary>
    [Fact]
    public void AStaticRouteStaysWhenTheGatewayNoLongerSendsIt()
    {
        Site.HandleControlPacket([0xFA, 5, 0, 7, 0, 4, 16, 10, 10, 0, 0], 11, true);
        Site.HandleControlPacket([0xFA, 5, 0, 0], 4, true);

        Assert.Equal([("10.10.0.0", "16", Site.ProxySiteId)], Proxy.Routes);
    }

    /// <summary>
    /// The routes the gateway excludes stay excluded after the site reconnects.
    /// </summary>
    [Fact]
    public void TheGatewaysExcludedRoutesStayAfterAReconnect()
    {
        Site.HandleControlPacket([0xFA, 10, 0, 7, 0, 4, 24, 10, 10, 5, 0], 11, true);
        _device.ReconnectSite(Site);

        Assert.True(ProxyTests.Wait(() => Proxy.Gateways.Count == 1 &&
                                          Proxy.ExcludedRoutes.Contains(("10.10.5.0", "24", Proxy.Gateways.Keys.Single()))));
    }
}
