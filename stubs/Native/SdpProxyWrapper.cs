// Stand-in for the native SDP proxy library (local HTTP proxy, PAC server, per-gateway routing); it keeps the given settings in memory, serving is [proxy].
using System.Collections.Generic;
using System.Threading;

namespace Shared.Proxy
{
    public static class SdpProxyWrapper
    {
        public delegate void VpnCtrlCallback(long gatewayId, nint buf, int len, nint param);

        public delegate void VpnCloseCallback(long gatewayId, nint param);

        public delegate void ProxyLogCallback(string message, int level);

        public delegate void ProxyErrorCallback(string message, nint param);

        public delegate void ProxyPacCallback(string pacUrl);

        private sealed class ProxyState
        {
            public string ListenHost = "";
            public string PacListenHost = "";
            public ushort ListenPort;
            public sbyte ListenPortCount;
            public ushort PacListenPort;
            public sbyte PacListenPortCount;
            public ProxyLogCallback? LogCallback;
            public int LogLevel;
            public ProxyErrorCallback? ErrorCallback;
            public nint ErrorParam;
            public ProxyPacCallback? PacCallback;
            public string CurrentPacScript = "";
            public string DefaultProxy = "";
            public readonly List<string> NoProxyRegexps = new List<string>();
            public readonly Dictionary<long, string> Gateways = new Dictionary<long, string>();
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
        /// The real library serves the proxy and the PAC script here until sdp_proxy_stop.
        /// </summary>
        public static int sdp_proxy_run(nint proxy)
        {
            throw new System.NotImplementedException("[proxy]");
        }

        public static void sdp_proxy_stop(nint proxy)
        {
        }

        public static void sdp_proxy_free(nint proxy)
        {
            lock (_lock)
            {
                _proxies.Remove(proxy);
            }
        }

        /// <summary>
        /// Drops every gateway and its routes.
        /// </summary>
        public static void sdp_proxy_reset(nint proxy) =>
            With(proxy, s => { s.Gateways.Clear(); s.Routes.Clear(); s.ExcludedRoutes.Clear(); });

        public static long sdp_proxy_add_gateway(nint proxy, string name, string ip4, string ip6, uint tunnel,
                                                 VpnCtrlCallback ctrlCallback, nint ctrlParam,
                                                 VpnCloseCallback closeCallback, nint closeParam)
        {
            var id = Interlocked.Increment(ref _nextGatewayId);
            With(proxy, s => s.Gateways[id] = name);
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

        public static void sdp_proxy_add_dns_server(nint proxy, string server) => With(proxy, s => s.DnsServers.Add(server));

        public static void sdp_proxy_add_dns_search_domain(nint proxy, string domain) => With(proxy, s => s.DnsSearchDomains.Add(domain));

        public static void sdp_proxy_setup_dns_rewriter(nint proxy, string csvServers, string csvTaggedDomains) =>
            With(proxy, s => { s.DnsRewriterServers = csvServers; s.DnsRewriterDomains = csvTaggedDomains; });
    }
}
