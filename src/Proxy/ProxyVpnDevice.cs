/*
 * Runs a local native HTTP proxy and sends proxied traffic through per-site VPN tunnels, rather
 * than writing packets to a tun interface. The constructor creates the native proxy, captures the
 * current OS proxy settings and starts the blocking proxy loop on a background thread. Native
 * callbacks reach managed code through static delegates and GCHandle pointers. Deploy parses a
 * deployment and calls Redeploy, which starts a connect thread per site through ReconnectSite,
 * waits for a first result, and then sets up DNS and the PAC URL. Logout unregisters the gateways,
 * resets the proxy and puts back OS proxy settings. Site statuses and registered sites are shared
 * across threads under locks on _sites and _vpnProxySites, while _redeploying is guarded by
 * _redeployLock.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;


namespace Shared.Proxy
{
    /// <summary>
    /// Raised with the whole status set and the device's allocated addresses after SetSiteStatus or
    /// MarkAllSitesDown changes it.
    /// </summary>
    public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string ip4, string ip6);

    /// <summary>
    /// Raised by SendTo after the reply text has been parsed into a JsonNode.
    /// </summary>
    public delegate void OnProxyControlChannelMessageReceivedDelegate(string site, JsonNode controlMessage);

    /// <summary>
    /// Raised by SendToServer when the site reports that its send failed.
    /// </summary>
    public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);

    public class ProxyVpnDevice : IVpnDevice
    {
        public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
        public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        /// <summary>
        /// Per-site status keyed by site name; the object is also the lock for every read and write
        /// of Statuses.
        /// </summary>
        private readonly Sites _sites = new Sites();

        /// <summary>
        /// Only sites that connected and got a gateway id from the native proxy, keyed by site
        /// name; locked on itself because connect threads add to it.
        /// </summary>
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();

        /// <summary>
        /// Null means nothing is deployed; SetSiteStatus, Redeploy and ConnectSite all return early
        /// on null.
        /// </summary>
        private VpnDeployment _vpnDeployment = null;
        private readonly object _redeployLock = new object();
        /// <summary>
        /// True while Deploy or Restart is working; VpnProxySiteClose then skips reconnecting and a
        /// second Restart returns at once.
        /// </summary>
        private bool _redeploying = false;
        public bool IsRedeploying { get { return _redeploying; } }

        /// <summary>
        /// Held in static fields so the delegates handed to native code stay referenced and are not
        /// garbage collected while the proxy can still call them.
        /// </summary>
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;
        /// <summary>
        /// OS proxy settings read by the constructor (with a stale PAC URL of ours already
        /// cleared); Logout writes them back.
        /// </summary>
        private static OsProxyConfig _currentOsProxyConfig = null;
        /// <summary>
        /// Last PAC URL reported by the native proxy; Redeploy replays it once PAC updates are
        /// enabled again.
        /// </summary>
        private static string _currentPacUrl = string.Empty;
        private const string _debugName = "VPN Proxy Device";
        private readonly string _currentPacScript = string.Empty;
        /// <summary>
        /// Last policy PAC script pushed to the native proxy, so an unchanged script is not pushed
        /// again.
        /// </summary>
        private string _enforcePacScript = string.Empty;
        /// <summary>
        /// While true, ProxyPacUpdated only records the URL and leaves OS settings alone.
        /// </summary>
        private static bool _proxyPacUpdateDisabled = false;

        /// <summary>
        /// Static, so it is shared by every instance and replaced by each constructor call.
        /// </summary>
        private static IProxyAutoConfig _proxyAutoConfig;
        private bool _proxyRunning = false;

        /// <summary>
        /// Native proxy handle from sdp_proxy_new; every wrapper call in this class passes it.
        /// </summary>
        private readonly nint _proxyPtr;

        private readonly Thread _sdpProxyThread;

        /// <summary>
        /// Raw inputs of the last deployment, compared by Deploy to skip an identical one; Logout
        /// nulls them.
        /// </summary>
        private string _jsonDeployment;
        private string _p12;
        private string _ca;

        /// <summary>
        /// First non-null IPv4 and IPv6 found across the deployment's sites, passed with each
        /// status event.
        /// </summary>
        private string _ip4;
        private string _ip6;

        /// <summary>
        /// Set false by an undeploying Logout to stop ReconnectSite and end retry loops in
        /// ConnectSite; Redeploy sets it true again.
        /// </summary>
        private bool _keepConnecting = true;
        public string Ip6 { get { return _ip6; } }
        public string Ip4 { get { return _ip4; } }

        /// <summary>
        /// Listen host and port ranges go straight to the native proxy, which starts listening once
        /// SdpProxyLoop runs.
        /// </summary>
        public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198,
                              sbyte maxListenPorts = 10)
        {
            // Pointer to this handle is the error callback parameter; ProxyError does not read it.
            var thisRef = GCHandle.Alloc(this);

            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // The current log level goes to the native side, and its messages come back through
            // ProxyLog with the level as an int.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(thisRef));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false;

            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();

            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();
            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":") && _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
            {
                // Bug#52129, Bug#56062: Stale PAC URL pointing to us.
                _currentOsProxyConfig.AutoConfigUrl = "";
                _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }

            // Read after the stale URL is cleared, so the native proxy starts from the user's own
            // PAC script, if any.
            _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

            // Only a single enabled HTTP proxy becomes the upstream default, passed as
            // "server:port"; setups with several proxies set none.
            if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
            {
                Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            }

            // ProxyOverride is a ';'-separated list; "*.corp;10.*;<local>" adds two no-proxy
            // patterns and skips the "<local>" marker.
            if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
            {
                var noProxyEntries = _currentOsProxyConfig.ProxyOverride.Split(';');
                foreach (var entry in noProxyEntries)
                {
                    if (entry != "<local>")
                    {
                        Log.Info("Not using any proxy for hostnames or IPs matching: " + entry);
                        SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, entry);
                    }
                }

            }

            Log.Info("Running Evsatix Sdp Proxy");
            // Background thread because sdp_proxy_run blocks until the proxy stops, and it must
            // not keep the process alive.
            _sdpProxyThread = new Thread(SdpProxyLoop)
            {
                IsBackground = true
            };
            _sdpProxyThread.Start();

        }


        /// <summary>
        /// param is the pointer of the site handle allocated in ConnectSite; the len bytes are
        /// copied out of native memory into a managed array before the site handles them.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, nint buf, int len, nint param)
        {
            var target = GCHandle.FromIntPtr(param);
            var vpnProxySite = (VpnProxySite)target.Target;
            Log.Debug($"Vpn Control Packet Received on site: '{vpnProxySite.Name}' ControlPacketLen: {len}");
            var msg = new byte[len];
            Marshal.Copy(buf, msg, 0, len);
            vpnProxySite.HandleControlPacket(msg, len, true);
        }

        /// <summary>
        /// param is the device handle from ConnectSite and id is the gateway id; a close during
        /// redeploy, or for a gateway no longer in the dictionary, is ignored, otherwise the site
        /// is marked Down and reconnected.
        /// </summary>
        protected static void VpnProxySiteClose(long id, nint param)
        {
            if (param != System.IntPtr.Zero)
            {
                var target = GCHandle.FromIntPtr(param);
                var proxyVpnDevice = (ProxyVpnDevice)target.Target;
                var vpnSite = proxyVpnDevice.GetProxySiteByVpnId(id);
                if (!proxyVpnDevice.IsRedeploying && vpnSite != null)
                {
                    Log.Info("Vpn Site '" + vpnSite.Name + "' closed. Reconnecting.");
                    proxyVpnDevice.SetSiteStatus(vpnSite.Name, "", "", "",
                                                 VpnSiteStatus.Down, VpnErrorCode.None);
                    proxyVpnDevice.ReconnectSite(vpnSite);
                }
            }
        }


        /// <summary>
        /// Only logs the message; param is not used.
        /// </summary>
        protected static void ProxyError(string message, nint param)
        {
            Log.Error(_debugName.CreateCallerLog("Error: " + message));
        }

        /// <summary>
        /// The native int level is cast to LogLevel; a null message is logged as empty, and an
        /// unknown level is logged as a warning with the text.
        /// </summary>
        protected static void ProxyLog(string message, int level)
        {
            switch ((LogLevel)level)
            {
                case LogLevel.Debug:
                    Log.Debug(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Dump:
                    Log.Dump(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Error:
                    Log.Error(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Fatal:
                    Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Info:
                    Log.Info(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Trace:
                    Log.Trace(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Warn:
                    Log.Warn(_debugName.CreateCallerLog(message ?? ""));
                    break;
                default:
                    Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message));
                    break;
            }
        }

        /// <summary>
        /// Empty URLs are ignored; otherwise the URL is always stored and, unless updates are held
        /// by Redeploy, set as the per-user OS auto-config URL.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if (!string.IsNullOrEmpty(pacurl))
            {
                _currentPacUrl = pacurl;
                if (!_proxyPacUpdateDisabled)
                {
                    Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                    var newProxyConfig = new OsProxyConfig()
                    {
                        AutoConfigUrl = pacurl,
                        IsAutoConfigUrlEnabled = true,
                    };
                    _proxyAutoConfig.SetOsProxyConfig(newProxyConfig);
                }
            }
        }

        /// <summary>
        /// Linear search by gateway id under the dictionary lock; null for ids not yet registered
        /// or cleared by Logout.
        /// </summary>
        public VpnProxySite GetProxySiteByVpnId(long id)
        {
            lock (_vpnProxySites)
            {
                foreach (var kv in _vpnProxySites)
                {
                    if (kv.Value.ProxySiteId == id)
                    {
                        return kv.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Packets are never handled here; the result is always true.
        /// </summary>
        public bool WritePacket(byte[] pkt, int len)
        {
            // No need to write tun packets directly in Proxy Mode
            Log.Info("WritePacket: Do Nothing");
            return true;
        }

        /// <summary>
        /// Ignored when nothing is deployed. ConvertToSiteStatus may yield several entries, each
        /// merged into Statuses, and the event is raised inside the lock so handlers see a
        /// consistent set.
        /// </summary>
        public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
        {
            if (_vpnDeployment == null)
            {
                return;
            }

            Log.Info($"Update Site Status '{site}' - Status: {status}");

            lock (_sites)
            {
                var siteStatus = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode);
                foreach (var kv in siteStatus)
                {
                    _sites.Statuses[kv.Key] = kv.Value;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// Any null input is logged and ignored, leaving the current deployment in place.
        /// </summary>
        public void Deploy(string deploymentJson, string p12, string ca)
        {
            if (deploymentJson == null || p12 == null || ca == null)
            {
                Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
                return;
            }

            // Returns early when the same inputs are deployed again. The parsed deployment is
            // compared too, so JSON that differs only in text does not redeploy; a renewed
            // certificate or CA is still kept for the next connect.
            if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
            {
                return;
            }
            var deployment = Serializer.ToObject<VpnDeployment>(deploymentJson);
            // Parsed deployment compared with the current one; equal content only refreshes the
            // certificate and CA used by later connects.
            if (deployment.Equals(_vpnDeployment))
            {
                _p12 = p12;
                _ca = ca;
                return;
            }

            // Set before the fields change so close callbacks fired during the swap do not start
            // reconnects.
            lock (_redeployLock)
            {
                _redeploying = true;
            }

            try
            {
                // Stored before Redeploy because Redeploy and the connect threads read these
                // fields.
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = deployment;
                Redeploy();
            }
            catch
            {
                // A deployment that failed part way is taken down, so the same one is deployed again
                // rather than skipped as already deployed.
                Logout();
                throw;
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        }

        /// <summary>
        /// The regex only masks token values for the log, e.g. "claimsToken":"abc" becomes
        /// "claimsToken":"*"; the site receives the unmasked message. The site must be registered,
        /// or the indexer throws KeyNotFoundException.
        /// </summary>
        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            var sanitized = System.Text.RegularExpressions.Regex
                .Replace(
                         Serializer.ToJson(contract),
                         "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"", "\"$1\":\"*\""
                        );

            bool rc = false;
            lock (_vpnProxySites)
            {
                var site = _vpnProxySites[contract.SiteId];

                Log.Debug("SendToServer / " + site.Name + " : " + sanitized);

                rc = site.SendTo(Serializer.ToJson(contract.Message));
            }
            // The error event is raised after the lock is released.
            if (!rc)
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
        }
        /// <summary>
        /// Receiving side of the control channel: the reply text is parsed and passed to
        /// OnControlChannelMessageReceived.
        /// </summary>
        public void SendTo(string site, string msg)
        {
            Log.Debug("SendTo reply " + msg);
            var expr = Serializer.ToObject<System.Text.Json.Nodes.JsonNode>(msg);
            OnControlChannelMessageReceived?.Invoke(site, expr);
        }

        /// <summary>
        /// Returns at once if a redeploy is running; otherwise the work runs on a new thread and
        /// the flag is cleared when it ends, even on failure.
        /// </summary>
        public void Restart()
        {
            Log.Info("Restarting connection with all sites");
            lock (_redeployLock)
            {
                if (_redeploying)
                {
                    return;
                }
                _redeploying = true;
            }
            var th = new Thread(() =>
            {
                try
                {
                    // With undeploy false, Logout skips its teardown block and only logs.
                    Logout(false);
                    Thread.Sleep(1000);
                    // newSites false keeps the existing status entries; Redeploy still resets the
                    // proxy and closes tunnels of registered sites.
                    Redeploy(false);
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }
            });
            th.Start();
        }

        /// <summary>
        /// Only an undeploying call with a deployment does any work; clearing the saved inputs lets
        /// the same deployment be deployed again later.
        /// </summary>
        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");
            if (undeploy && _vpnDeployment != null)
            {
                // The old deployment is kept because _vpnDeployment is nulled first, which makes
                // SetSiteStatus and new ConnectSite calls stop.
                VpnDeployment deleted = _vpnDeployment;
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null; // _jsonDeployment is used to verify if another deployment is ok. Hence: null

                _ip4 = null;
                _ip6 = null;

                // Cleared before gateways are removed so the close callbacks they trigger do not
                // reconnect.
                _keepConnecting = false;
                // Connect threads may still be registering sites, so the dictionary is read under
                // its lock.
                lock (_vpnProxySites)
                {
                    Log.Debug("Sites Logout");
                    foreach (var site in (deleted?.Sites ?? new List<VpnSite>()))
                    {
                        if (_vpnProxySites.ContainsKey(site.Name))
                        {
                            var vpnProxySite = _vpnProxySites[site.Name];
                            if (vpnProxySite != null)
                            {
                                Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");
                                // Each gateway is removed from the native proxy, followed by a 500
                                // ms pause, before the site logs out and closes its tunnel.
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, vpnProxySite.ProxySiteId);
                                Thread.Sleep(500);
                                vpnProxySite.Logout();
                                vpnProxySite.CloseTunnel(true);
                            }
                        }
                    }
                }

                // The DNS settings go with the gateways, so the next deployment starts from none.
                SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                // Subscribers are told every site is disconnected before the entries are removed.
                MarkAllSitesDown();
                // Locks are taken as _sites then _vpnProxySites here.
                lock (_sites)
                {
                    _sites.Statuses.Clear();
                    lock (_vpnProxySites)
                    {
                        _vpnProxySites.Clear();
                    }
                }

                // When the policy asks the PAC URL to persist, it stays set in the OS; otherwise
                // the settings captured at construction are written back.
                if (deleted.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(deleted.ProxyAutoConfigUrl))
                {
                    Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" + deleted.ProxyAutoConfigUrl + "'");
                    OsProxyConfig enforcedProxySettings = new OsProxyConfig()
                    {
                        IsAutoConfigUrlEnabled = true,
                        AutoConfigUrl = deleted.ProxyAutoConfigUrl,
                    };
                    _proxyAutoConfig.SetOsProxyConfig(enforcedProxySettings);
                }
                else
                {
                    Log.Info("Restoring OS Proxy Settings.");
                    _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
                }
            }
            Log.Info("Logout finished");
        }

        /// <summary>
        /// Resets each entry in place rather than removing it, then raises one status event.
        /// </summary>
        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (var kv in _sites.Statuses)
                {
                    kv.Value.Host = null;
                    kv.Value.Ip = null;
                    kv.Value.Status = SiteStatus.Disconnected;
                    kv.Value.VpnErrorCode = VpnErrorCode.None;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// newSites true rebuilds Statuses with an empty entry per deployed site; false keeps the
        /// current entries.
        /// </summary>
        private void Redeploy(bool newSites = true)
        {
            if (_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }

            lock (_sites)
            {
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (var s in _vpnDeployment.Sites)
                    {
                        _sites.Statuses[s.Name] = new SiteStatus();
                    }
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

            string first_ip4 = null;
            string first_ip6 = null;

            _keepConnecting = true;

            // Sites left registered by an earlier deployment are dropped: the native proxy is
            // reset and their tunnels closed before new ones start.
            lock (_vpnProxySites)
            {
                if (_vpnProxySites.Count > 0)
                {
                    // Clear all previously deployed sites (from browser while currently being connected)
                    SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                    foreach (var oldSite in _vpnProxySites.Values) oldSite.CloseTunnel(false);
                    _vpnProxySites.Clear();
                }
            }
            // Each site gets a new VpnProxySite and its own connect thread; ReconnectSite pauses
            // 50 ms per site.
            foreach (var vpnSite in _vpnDeployment.Sites)
            {
                if (first_ip4 == null)
                {
                    first_ip4 = vpnSite.Ip4;
                }
                if (first_ip6 == null)
                {
                    first_ip6 = vpnSite.Ip6;
                }
                Log.Info($"Site '{vpnSite.Name}' Dynamic routes: {vpnSite.EntitlementBasedRouting}");

                var vpnProxySite = new VpnProxySite(vpnSite, this); 
                ReconnectSite(vpnProxySite);

		_ip4 = first_ip4;
		_ip6 = first_ip6;
            }
            Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

            // Holds OS PAC updates until DNS setup ends; incoming URLs are still recorded.
            _proxyPacUpdateDisabled = true;

            // Blocks until at least one site has connected and registered, or every site has failed
            // its first attempt (the failed ones keep retrying).
            bool connecting = true;
            // Polls every 500 ms and stops once a site is registered or no status still has
            // VpnErrorCode.None.
            do
            {
                lock (_vpnProxySites)
                { connecting = _vpnProxySites.Count == 0; }
                lock (_sites)
                { connecting = connecting && _sites.Statuses.Values.Any(status => status.VpnErrorCode == VpnErrorCode.None); }
                Thread.Sleep(500);
            } while (connecting);

            bool needsDnsRewriter = false;
            List<string> sitedns = new List<string>();
            List<string> dnsServerDomains = new List<string>();
            // Only entries without ':' (IPv4) are added, and only when an IPv4 address was
            // allocated; each also goes into the list passed to the DNS rewriter.
            foreach (var dns in _vpnDeployment.DnsServers ?? new List<string>())
            {
                if (dns.IndexOf(':') == -1 && _ip4 != null)
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dns);
                    sitedns.Add(dns);
                    Log.Info("Default DNS Server: " + dns);
                }
            }

            // Entries of the form "dns.server.<server>.<domain>" carry a server for that domain;
            // any other entry is a plain search domain.
            foreach (var rawDomain in _vpnDeployment.SearchDomains ?? new List<string>())
            {
                var dns_server = string.Empty;
                var domain = rawDomain;
                if (rawDomain.StartsWith("dns.server."))
                {
                    needsDnsRewriter = true;
                    var pos = 11; // Skip over "dns.server."
                    if (rawDomain.IndexOf(':', pos) == -1)
                    {// .ip4
                        int skip = 4;
                        int dotIndex = pos;
                        while (skip > 0)
                        {
                            dotIndex = rawDomain.IndexOf('.', dotIndex + 1);
                            // With fewer than four dots, dotIndex becomes -1 and the entry has no
                            // domain after the server.
                            if (dotIndex == -1)
                                break;
                            skip--;
                        }
                        if (dotIndex != -1)
                        {
                            domain = rawDomain.Substring(dotIndex + 1);
                            dns_server = rawDomain.Substring(pos, dotIndex - pos);
                            // The full raw entry is kept for the rewriter's domain list.
                            dnsServerDomains.Add(rawDomain);
                        }
                        else
                        {
                            domain = string.Empty;
                            Log.Warn("Invalid DNS Search Domain: " + rawDomain);
                        }
                    }
                    else
                    {
                        // IPv6 server: the first dot ends it, so "dns.server.fd00::53.corp" gives
                        // server "fd00::53" and domain "corp".
                        var endIndex = rawDomain.IndexOf('.', pos);
                        if (endIndex != -1)
                        { // Found separator
                            domain = rawDomain.Substring(endIndex + 1);
                            dns_server = rawDomain.Substring(pos, endIndex - pos);
                            dnsServerDomains.Add(rawDomain);
                        }
                        else
                        {
                            domain = string.Empty;
                            Log.Warn("Invalid DNS Search Domain: " + rawDomain);
                        }
                    }

                }
                // Malformed entries end with an empty domain and add nothing.
                if (domain != string.Empty)
                {
                    // The domain "default" makes its server a default DNS server, e.g.
                    // "dns.server.10.1.2.3.default".
                    if (domain == "default" && dns_server != string.Empty)
                    {
                        Log.Info("Found special DNS domain .default");
                        Log.Info("Default DNS Server: " + dns_server);
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dns_server);
                        sitedns.Add(dns_server);
                    }
                    else if (domain == "nxdomain" && dns_server != string.Empty)
                    {// you should never see this, it should be prefiltered by the caller
                        Log.Info("Skipping special DNS domain .nxdomain");
                    }
                    else
                    {
                        // Plain entries and server-specific ones both become search domains; the
                        // server mapping is passed through the rewriter.
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, domain);
                        if (dns_server != string.Empty)
                        {
                            Log.Info("DNS Server " + dns_server + " will be used for Domain: " + domain);
                        }
                        else
                        {
                            Log.Info("DNS Domain " + domain + " added");
                        }
                    }
                }
            }
            // needsDnsRewriter is set by any "dns.server." entry, even one that then fails to
            // parse, so the rewriter may be set up with empty lists.
            var allcsvdns = string.Join(",", sitedns);
            var sitedomains = string.Join(",", dnsServerDomains);
            if (needsDnsRewriter)
                SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, allcsvdns, sitedomains);
            _proxyPacUpdateDisabled = false;

            // Applies the URL recorded while updates were held.
            ProxyPacUpdated(_currentPacUrl);
            // A policy PAC URL is fetched as a script and pushed to the native proxy only when it
            // differs from the last pushed one; without a policy URL the memory is cleared so the
            // next policy script is pushed.
            if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
            {
                Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
                OsProxyConfig osEnforcedPac = new OsProxyConfig()
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl
                };
                string enforcedPacScript = osEnforcedPac.GetProxyAutoConfigScript();

                Log.Debug("Pac File Content " + enforcedPacScript);

                // Change PAC Script if different from last enforced PAC Script.
                if (_enforcePacScript != enforcedPacScript)
                {
                    SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, enforcedPacScript);
                    _enforcePacScript = enforcedPacScript;
                }
            }
            else
            {
                _enforcePacScript = string.Empty;

            }
        }


        /// <summary>
        /// Does nothing after an undeploying Logout. A registered site (id not -1) is first removed
        /// from the native proxy, its id reset and its tunnel closed; then a fresh background
        /// connect thread starts.
        /// </summary>
        public void ReconnectSite(VpnProxySite site)
        {
            if (!_keepConnecting)
            {
                // Redeploy probably in progress. Do not try to reconnect.
                return;
            }
            if (site.ProxySiteId != -1)
            {
                // Site connection was broken. 
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);
                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info("Reconnecting to Site: '" + site.Name + "'");
            }

            var connThread = new Thread(() => ConnectSite(site))
            {
                IsBackground = true
            };
            connThread.Start();
            Thread.Sleep(50); // wait for thread to start (and try to connect)
        }


        /// <summary>
        /// Takes a snapshot of the deployment so a concurrent Logout makes it stop. It retries
        /// every 2 seconds until connect succeeds, an unrecoverable certificate, name or CRL error
        /// occurs, or _keepConnecting turns false.
        /// </summary>
        private void ConnectSite(VpnProxySite site)
        {
            var deployment = _vpnDeployment;
            if (deployment == null)
            {
                Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;
            }
            while (_keepConnecting)
            {
                var rc = site.Connect(_p12, _ca);
                if (rc == VpnErrorCode.None)
                {
                    Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");

                    // These handles are allocated on each successful connect; their pointers are
                    // the param values the control and close callbacks resolve.
                    var siteTarget = GCHandle.Alloc(site);
                    var thisTarget = GCHandle.Alloc(this);

                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(
                                                               _proxyPtr,
                                                               site.Name ?? "",
                                                               site.Ip4 ?? "",
                                                               site.Ip6 ?? "",
                                                               site.Tunnel,
                                                               vpnCtrlCallback, GCHandle.ToIntPtr(siteTarget),
                                                               vpnCloseCallback, GCHandle.ToIntPtr(thisTarget)
                                                              );

                    Log.Info("Site '" + site.Name + "' registered in SdpProxy");
                    // Entering the dictionary is what lets Redeploy's wait loop finish.
                    lock (_vpnProxySites)
                    {
                        _vpnProxySites[site.Name] = site;
                    }

                    Log.Info("Registering routes for '" + site.Name + "'");
                    foreach (var route in site.Routes)
                    {
                        var ipRoute = route.Split('/'); // x.x.x.x/bits

                        if ((ipRoute[0].IndexOf(':') == -1 && site.Ip4 != null) || (ipRoute[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute( site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Static route: " + route);
                        }
                    }
                    // Same family filter for excluded, dynamic and dynamic excluded routes; the
                    // dynamic lists use the same add calls as the static ones.
                    foreach (var excluded_route in site.ExcludedRoutes)
                    {
                        var ipRoute = excluded_route.Split('/'); // x.x.x.x/bits
                        if ((ipRoute[0].IndexOf(':') == -1 && site.Ip4 != null) || (ipRoute[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, excluded_route);
                            Log.Debug("Site '" + site.Name + "' Excluded route: " + excluded_route);
                        }
                    }
                    foreach (var dynamic_route in site.DynamicRoutes)
                    {
                        var ipRoute = dynamic_route.Split('/'); // x.x.x.x/bits
                        if ((ipRoute[0].IndexOf(':') == -1 && site.Ip4 != null) || (ipRoute[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute( site.ProxySiteId, dynamic_route);
                            Log.Debug("Site '" + site.Name + "' Dynamic route: " + dynamic_route);
                        }
                    }
                    foreach (var dynamic_excluded_route in site.DynamicExcludedRoutes)
                    {
                        var ipRoute = dynamic_excluded_route.Split('/'); // x.x.x.x/bits
                        if ((ipRoute[0].IndexOf(':') == -1 && site.Ip4 != null) || (ipRoute[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, dynamic_excluded_route);
                            Log.Debug("Site '" + site.Name + "' Dynamic excluded route: " + dynamic_excluded_route);
                        }
                    }
                    return; //------------------------------------------------------
                }

                // Certificate, server name and CRL failures end this site's attempts; any other
                // error waits 2 seconds and retries.
                switch (rc)
                {
                    case VpnErrorCode.BadClientCertificate:
                    case VpnErrorCode.BadServerCertificate:
                    case VpnErrorCode.BadCACertificate:
                    case VpnErrorCode.ServerNameError:
                    case VpnErrorCode.CrlMissing:
                    case VpnErrorCode.CrlCertRevoked:
                        Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                        return; //-------------------------------------------------
                    default:
                        Thread.Sleep(2000);
                        break;
                }
            }
        }

        /// <summary>
        /// Expects "address/prefix"; both parts are passed to the native proxy as strings with the
        /// gateway id.
        /// </summary>
        public void AddSiteRoute( long siteId, string route)
        {
            if (_proxyPtr != System.IntPtr.Zero)
            {
                var parts = route.Split('/'); // x.x.x.x/bits
                Log.Debug($"Adding route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route( _proxyPtr, parts[0], parts[1], siteId);
            }
        }

        public void AddSiteExcludedRoute( long siteId, string route)
        {
            if (_proxyPtr != System.IntPtr.Zero)
            {
                var parts = route.Split('/'); // x.x.x.x/bits
                Log.Debug($"Adding Excluded route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        /// <summary>
        /// Removal counterparts of the add methods, with the same "address/prefix" format.
        /// </summary>
        public void RemoveSiteRoute( long siteId,string route)
        {
            if (_proxyPtr != System.IntPtr.Zero)
            {
                var parts = route.Split('/'); // x.x.x.x/bits
                Log.Debug($"Removing route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }
        public void RemoveSiteExcludedRoute( long siteId,string route)
        {
            if (_proxyPtr != System.IntPtr.Zero)
            {
                var parts = route.Split('/'); // x.x.x.x/bits
                Log.Debug($"Removing Excluded route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        /// <summary>
        /// No-op; sites connect through Deploy and ReconnectSite.
        /// </summary>
        public void Connect()
        {
            //do nothing
        }

        /// <summary>
        /// Sets the running flag, then blocks in the native loop; a nonzero result from
        /// sdp_proxy_run is thrown as ApplicationException on this thread.
        /// </summary>
        private void SdpProxyLoop()
        {
            // We're running it in a separate thread since it won't return until proxy is stopped.
            // Note: The proxy callbacks *will* occur on this separate thread.

            _proxyRunning = true;
            if (_proxyPtr != System.IntPtr.Zero)
            {
                if (SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
                {
                    throw new System.ApplicationException("SdpProxy Aborted!");
                }
            }
            _proxyRunning = false;
        }

        /// <summary>
        /// Acts only while the loop is running: stops it, waits for the thread to exit, then frees
        /// the native proxy.
        /// </summary>
        ~ProxyVpnDevice()
        {
            if (_proxyRunning)
            {
                if (_proxyPtr != System.IntPtr.Zero)
                {
                    Log.Info("Stopping SdpProxy Loop Thread.");
                    SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                    Log.Info("Waiting for SdpProxy loop thread to stop.");
                    _sdpProxyThread.Join();
                    SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                    Log.Info("SdpProxy loop thread stopped.");
                }
            }
        }

    }
}
