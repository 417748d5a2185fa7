// Stand-in for the native SDP proxy library (local HTTP proxy, PAC server, per-gateway routing). It keeps the
// gateways, routes, excluded routes and DNS settings it is given, reads each gateway's tunnel (control frames go to
// the ctrl callback, a closed tunnel to the close callback) and serves, until stopped, a PAC script that sends the
// search domains and the gateways' routes (less their excluded routes) to the proxy and the rest to the current PAC
// script. Having no IP stack, its proxy (CONNECT or absolute URL) connects to the destination straight from here.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Shared.Debug;
using Shared.Ssl;

namespace Shared.Proxy
{
    /// <summary>
    /// All proxies live in one handle-keyed table under a single lock, and every setter goes
    /// through With, which does nothing for an unknown or freed handle. sdp_proxy_run blocks the
    /// calling thread: it takes a port from each range, reports the PAC URL, and returns only after
    /// sdp_proxy_stop closes both listeners. The PAC script is rebuilt from the current state on
    /// every request, so gateway, route and DNS changes show up at the next fetch. Each gateway
    /// gets a background thread that reads its tunnel until the gateway is deleted or the tunnel
    /// ends. The close callback fires only if the gateway is still registered.
    /// </summary>
    public static class SdpProxyWrapper
    {
        public delegate void VpnCtrlCallback(long gatewayId, nint buf, int len, nint param);

        public delegate void VpnCloseCallback(long gatewayId, nint param);

        public delegate void ProxyLogCallback(string message, int level);

        public delegate void ProxyErrorCallback(string message, nint param);

        public delegate void ProxyPacCallback(string pacUrl);

        private const byte ControlFrame = 0xFA;

        internal sealed class ProxyState
        {
            public string ListenHost = "";
            public string PacListenHost = "";
            public ushort ListenPort;
            public sbyte ListenPortCount;
            public ushort PacListenPort;
            public sbyte PacListenPortCount;
            public int ProxyPort;
            public int PacPort;
            public ProxyLogCallback? LogCallback;
            public int LogLevel;
            public ProxyErrorCallback? ErrorCallback;
            public nint ErrorParam;
            public ProxyPacCallback? PacCallback;
            public string CurrentPacScript = "";
            public string DefaultProxy = "";
            public readonly CancellationTokenSource Stopped = new CancellationTokenSource();
            public readonly List<string> NoProxyRegexps = new List<string>();
            public readonly Dictionary<long, (string Name, string Ip4, string Ip6, uint Tunnel)> Gateways = new();
            public readonly List<(string Address, string PrefixBits, long GatewayId)> Routes = new();
            public readonly List<(string Address, string PrefixBits, long GatewayId)> ExcludedRoutes = new();
            public readonly List<string> DnsServers = new List<string>();
            public readonly List<string> DnsSearchDomains = new List<string>();
            public string DnsRewriterServers = "";
            public string DnsRewriterDomains = "";
        }

        private static readonly object _lock = new object();
        private static readonly Dictionary<nint, ProxyState> _proxies = new Dictionary<nint, ProxyState>();
        private static long _nextHandle;
        private static long _nextGatewayId;

        private static void With(nint proxy, System.Action<ProxyState> action)
        {
            lock (_lock)
            {
                if (_proxies.TryGetValue(proxy, out var state))
                {
                    action(state);
                }
            }
        }

        /// <summary>
        /// The proxy whose PAC script is served on the port.
        /// </summary>
        internal static ProxyState? ServingPac(int pacPort)
        {
            lock (_lock)
            {
                return _proxies.Values.FirstOrDefault(state => state.PacPort == pacPort);
            }
        }

        public static nint sdp_proxy_new()
        {
            lock (_lock)
            {
                var handle = (nint)Interlocked.Increment(ref _nextHandle);
                _proxies[handle] = new ProxyState();
                return handle;
            }
        }

        public static void sdp_proxy_set_listen_host(nint proxy, string host) => With(proxy, s => s.ListenHost = host);

        public static void sdp_proxy_set_pac_listen_host(nint proxy, string host) => With(proxy, s => s.PacListenHost = host);

        public static void sdp_proxy_set_listen_port_range(nint proxy, ushort firstPort, sbyte count) =>
            With(proxy, s => { s.ListenPort = firstPort; s.ListenPortCount = count; });

        public static void sdp_proxy_set_pac_listen_port_range(nint proxy, ushort firstPort, sbyte count) =>
            With(proxy, s => { s.PacListenPort = firstPort; s.PacListenPortCount = count; });

        public static void sdp_proxy_set_logcallback(nint proxy, ProxyLogCallback callback, int level) =>
            With(proxy, s => { s.LogCallback = callback; s.LogLevel = level; });

        public static void sdp_proxy_set_errorcallback(nint proxy, ProxyErrorCallback callback, nint param) =>
            With(proxy, s => { s.ErrorCallback = callback; s.ErrorParam = param; });

        public static void sdp_proxy_set_paccallback(nint proxy, ProxyPacCallback callback) => With(proxy, s => s.PacCallback = callback);

        public static void sdp_proxy_set_current_pac_script(nint proxy, string script) => With(proxy, s => s.CurrentPacScript = script ?? "");

        public static void sdp_proxy_update_current_pac_script(nint proxy, string script) => With(proxy, s => s.CurrentPacScript = script ?? "");

        public static void sdp_proxy_set_default_proxy(nint proxy, string hostAndPort) => With(proxy, s => s.DefaultProxy = hostAndPort);

        public static void sdp_proxy_add_noproxy_regexp(nint proxy, string pattern) => With(proxy, s => s.NoProxyRegexps.Add(pattern));

        /// <summary>
        /// Listens on the first free ports of the two ranges, publishes the PAC URL and serves until sdp_proxy_stop;
        /// 0 then, 1 when no port was free.
        /// </summary>
        public static int sdp_proxy_run(nint proxy)
        {
            ProxyState? state;
            lock (_lock)
            {
                _proxies.TryGetValue(proxy, out state);
            }

            var proxyListener = state == null ? null : Listen(state.ListenHost, state.ListenPort, state.ListenPortCount);
            var pacListener = state == null ? null : Listen(state.PacListenHost, state.PacListenPort, state.PacListenPortCount);
            if (proxyListener == null || pacListener == null)
            {
                proxyListener?.Stop();
                pacListener?.Stop();
                state?.ErrorCallback?.Invoke("No free port to listen on.", state.ErrorParam);
                return 1;
            }

            state.ProxyPort = ((IPEndPoint)proxyListener.LocalEndpoint).Port;
            state.PacPort = ((IPEndPoint)pacListener.LocalEndpoint).Port;
            Report(state, LogLevel.Info, $"Proxy on {state.ListenHost}:{state.ProxyPort}, PAC on {state.PacListenHost}:{state.PacPort}");
            state.PacCallback?.Invoke($"http://{state.PacListenHost}:{state.PacPort}/sdp_proxy_pac_{state.PacPort}.pac");
            using (state.Stopped.Token.Register(() => { proxyListener.Stop(); pacListener.Stop(); }))
            {
                Task.WaitAll(Serve(proxyListener, client => Forward(client)), Serve(pacListener, client => ServePac(state, client)));
            }

            return 0;
        }

        public static void sdp_proxy_stop(nint proxy) => With(proxy, s => s.Stopped.Cancel());

        public static void sdp_proxy_free(nint proxy)
        {
            lock (_lock)
            {
                _proxies.Remove(proxy);
            }
        }

        /// <summary>
        /// Drops every gateway, its routes and the DNS settings.
        /// </summary>
        public static void sdp_proxy_reset(nint proxy) =>
            With(proxy, s =>
            {
                s.Gateways.Clear();
                s.Routes.Clear();
                s.ExcludedRoutes.Clear();
                s.DnsServers.Clear();
                s.DnsSearchDomains.Clear();
                s.DnsRewriterServers = s.DnsRewriterDomains = "";
            });

        /// <summary>
        /// Registers the tunnel and reads it until it closes or the gateway is deleted.
        /// </summary>
        public static long sdp_proxy_add_gateway(nint proxy, string name, string ip4, string ip6, uint tunnel,
                                                 VpnCtrlCallback ctrlCallback, nint ctrlParam,
                                                 VpnCloseCallback closeCallback, nint closeParam)
        {
            var id = Interlocked.Increment(ref _nextGatewayId);
            ProxyState? state = null;
            With(proxy, s => { s.Gateways[id] = (name, ip4, ip6, tunnel); state = s; });
            if (state == null)
            {
                return -1;
            }

            Report(state, LogLevel.Info, $"Gateway {id} of '{name}' added on tunnel {tunnel}");
            new Thread(() => ReadTunnel(proxy, id, tunnel, ctrlCallback, ctrlParam, closeCallback, closeParam))
            {
                IsBackground = true
            }.Start();
            return id;
        }

        public static void sdp_proxy_del_gateway(nint proxy, long gatewayId) =>
            With(proxy, s =>
            {
                s.Gateways.Remove(gatewayId);
                s.Routes.RemoveAll(r => r.GatewayId == gatewayId);
                s.ExcludedRoutes.RemoveAll(r => r.GatewayId == gatewayId);
            });

        public static void sdp_proxy_add_route(nint proxy, string address, string prefixBits, long gatewayId) =>
            With(proxy, s => s.Routes.Add((address, prefixBits, gatewayId)));

        public static void sdp_proxy_del_route(nint proxy, string address, string prefixBits, long gatewayId) =>
            With(proxy, s => s.Routes.Remove((address, prefixBits, gatewayId)));

        public static void sdp_proxy_add_excluded_route(nint proxy, string address, string prefixBits, long gatewayId) =>
            With(proxy, s => s.ExcludedRoutes.Add((address, prefixBits, gatewayId)));

        public static void sdp_proxy_del_excluded_route(nint proxy, string address, string prefixBits, long gatewayId) =>
            With(proxy, s => s.ExcludedRoutes.Remove((address, prefixBits, gatewayId)));

        public static void sdp_proxy_add_dns_server(nint proxy, string server) =>
            With(proxy, s => { if (!s.DnsServers.Contains(server)) s.DnsServers.Add(server); });

        public static void sdp_proxy_add_dns_search_domain(nint proxy, string domain) =>
            With(proxy, s => { if (!s.DnsSearchDomains.Contains(domain)) s.DnsSearchDomains.Add(domain); });

        public static void sdp_proxy_setup_dns_rewriter(nint proxy, string csvServers, string csvTaggedDomains) =>
            With(proxy, s => { s.DnsRewriterServers = csvServers; s.DnsRewriterDomains = csvTaggedDomains; });

        /// <summary>
        /// The search domains (while a gateway is registered) and the routes that are not excluded go to the proxy,
        /// the rest to the current PAC script, the default proxy or direct.
        /// </summary>
        internal static string Pac(ProxyState state)
        {
            lock (_lock)
            {
                string Match(List<(string Address, string PrefixBits, long GatewayId)> routes) => string.Join(" || ",
                    routes.Where(r => state.Gateways.ContainsKey(r.GatewayId)).Select(r => r.Address.Contains(':')
                        ? $"isInNetEx(ip, \"{r.Address}/{r.PrefixBits}\")"
                        : $"isInNet(ip, \"{r.Address}\", \"{Mask(int.Parse(r.PrefixBits))}\")").DefaultIfEmpty("false"));

                var domains = string.Join(" || ", state.DnsSearchDomains.Where(_ => state.Gateways.Count > 0)
                    .Select(d => $"host == \"{d}\" || dnsDomainIs(host, \".{d}\")").DefaultIfEmpty("false"));
                var proxy = $"\"PROXY {state.ListenHost}:{state.ProxyPort}\"";
                var otherwise = state.CurrentPacScript.Contains("FindProxyForURL") ? "CurrentFindProxyForURL(url, host)"
                    : state.DefaultProxy != "" ? $"\"PROXY {state.DefaultProxy}\"" : "\"DIRECT\"";
                return "function FindProxyForURL(url, host) {\n" +
                       $"    if ({domains}) return {proxy};\n" +
                       "    var ip = dnsResolve(host);\n" +
                       $"    if (ip && !({Match(state.ExcludedRoutes)}) && ({Match(state.Routes)})) return {proxy};\n" +
                       $"    return {otherwise};\n}}\n" +
                       Regex.Replace(state.CurrentPacScript, @"\bFindProxyForURL\b", "CurrentFindProxyForURL");
            }
        }

        private static string Mask(int bits)
        {
            var mask = bits <= 0 ? 0 : uint.MaxValue << (32 - System.Math.Min(bits, 32));
            return $"{mask >> 24}.{(mask >> 16) & 255}.{(mask >> 8) & 255}.{mask & 255}";
        }

        private static void ReadTunnel(nint proxy, long id, uint tunnel, VpnCtrlCallback ctrlCallback, nint ctrlParam,
                                       VpnCloseCallback closeCallback, nint closeParam)
        {
            while (IsGateway(proxy, id) && SslWrapper.ReadFrame(tunnel) is { } frame)
            {
                if (frame[0] != ControlFrame)
                {
                    continue;
                }

                var buffer = Marshal.AllocHGlobal(frame.Length);
                try
                {
                    Marshal.Copy(frame, 0, buffer, frame.Length);
                    ctrlCallback(id, buffer, frame.Length, ctrlParam);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            if (IsGateway(proxy, id))
            {
                closeCallback(id, closeParam);
            }
        }

        private static bool IsGateway(nint proxy, long id)
        {
            var registered = false;
            With(proxy, s => registered = s.Gateways.ContainsKey(id));
            return registered;
        }

        private static void Report(ProxyState state, LogLevel level, string message)
        {
            if ((int)level >= state.LogLevel)
            {
                state.LogCallback?.Invoke(message, (int)level);
            }
        }

        private static TcpListener? Listen(string host, ushort firstPort, sbyte count)
        {
            var address = host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(host);
            for (var port = firstPort; port < firstPort + count; port++)
            {
                var listener = new TcpListener(address, port);
                try
                {
                    listener.Start();
                    return listener;
                }
                catch (SocketException)
                {
                }
            }

            return null;
        }

        private static async Task Serve(TcpListener listener, System.Func<TcpClient, Task> handle)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (System.Exception e) when (e is SocketException or System.ObjectDisposedException)
                {
                    return;
                }

                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try
                        {
                            await handle(client);
                        }
                        catch (System.Exception e) when (e is IOException or SocketException or System.UriFormatException)
                        {
                        }
                    }
                });
            }
        }

        private static async Task ServePac(ProxyState state, TcpClient client)
        {
            var stream = client.GetStream();
            await ReadHead(stream);
            var script = Encoding.UTF8.GetBytes(Pac(state));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/x-ns-proxy-autoconfig\r\n" +
                                                            $"Content-Length: {script.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(script);
        }

        private static async Task Forward(TcpClient client)
        {
            var stream = client.GetStream();
            var head = await ReadHead(stream);
            var request = head.Split(' ', 3);
            var connect = request[0] == "CONNECT";
            var target = new System.Uri(connect ? "http://" + request[1] : request[1]);
            using var server = new TcpClient();
            await server.ConnectAsync(target.DnsSafeHost, target.Port);
            var upstream = server.GetStream();
            await (connect ? stream : upstream).WriteAsync(Encoding.ASCII.GetBytes(connect ? "HTTP/1.1 200 Connection established\r\n\r\n" : head));
            await Task.WhenAny(stream.CopyToAsync(upstream), upstream.CopyToAsync(stream));
        }

        private static async Task<string> ReadHead(NetworkStream stream)
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (!(head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") && await stream.ReadAsync(one) == 1)
            {
                head.Append((char)one[0]);
            }

            return head.ToString();
        }
    }
}
