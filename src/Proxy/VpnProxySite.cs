/*
 * Manages one VPN site reached through a proxy device: it copies the site's settings, picks one of
 * its gateways by weight and health, opens a tunnel through the SslWrapper shim, and decodes the
 * control frames the gateway sends back. Connect sets the tunnel handle and current gateway that
 * HandleControlPacket, CheckAppHealth and SendTo later read, so it has to run first. Incoming
 * frames can update site status, answer pings, pass JSON-RPC text to the device, replace the
 * dynamic route lists or trigger a reconnect. Fragment reassembly state persists between calls.
 * SendTo builds outgoing JSON-RPC frames, packing and fragmenting large ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility.Url;
using Shared.Vpn;
using Shared.Client.Spa;

namespace Shared.Proxy
{
    public class VpnProxySite
    {
        /// <summary>
        /// The gateway and route lists are taken from site by reference, not copied. VpnGateway is
        /// a reference type, so the health counts and DeadAt written here are also seen through
        /// site's gateway objects.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice proxyVpnDevice)
        {
            _proxyVpnDevice = proxyVpnDevice;
            // Connect, Logout and CloseTunnel all treat a handle of 0 as no open tunnel.
            _tunnel = 0;
            _tunnelRulesReady = false;
            fragmentPacketPos = 0;
            fragmentTotalLength = 0;
            fragmentSubtype = 0x00;
            fragmentCompression = 0x00;
            _dynamicRoutes = new List<string>();
            _dynamicExcludedRoutes = new List<string>();

            Name = site.Name;
            Ip4 = site.Ip4;
            Ip6 = site.Ip6;
            Routes = site.Routes;
            Gateways = site.Gateways;
            ExcludedRoutes = site.ExcludedRoutes;
            SpaConfigWithMode = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;
            ProxySiteId = -1;
        }

        /// <summary>
        /// Holds only the routes learned from the gateway; the static ones are in Routes.
        /// </summary>
        public List<string> DynamicRoutes { get { return _dynamicRoutes; } }
        public List<string> DynamicExcludedRoutes { get { return _dynamicExcludedRoutes; } }

        [JsonPropertyName("Name")]
        public string Name { get; set; }
		
        /// <summary>
        /// When null, IPv4 entries in route messages are still parsed but are never added as
        /// dynamic routes.
        /// </summary>
        [JsonPropertyName("Ip4")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string? Ip4 { get; set; }
		
        /// <summary>
        /// When null, IPv6 entries in route messages are still parsed but are never added as
        /// dynamic routes.
        /// </summary>
        [JsonPropertyName("Ip6")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string? Ip6 { get; set; }
		     
        /// <summary>
        /// UpdateDynamicRoutes never adds or withdraws a dynamic route that equals one of these
        /// static routes.
        /// </summary>
        [JsonPropertyName("Routes")]
        public List<string>? Routes { get; set; }
		        
		[JsonPropertyName("Gateways")]
        public List<VpnGateway>? Gateways { get; set; }
		
        [JsonPropertyName("ExcludedRoutes")]
        public List<string>? ExcludedRoutes { get; set; }
		
        [JsonPropertyName("SpaConfigWithMode")]
        public SpaConfigWithMode? SpaConfigWithMode { get; set; }
		
        /// <summary>
        /// When false, HandleControlPacket ignores both kinds of route message, and the dynamic
        /// route lists keep their contents.
        /// </summary>
        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }
		
        /// <summary>
        /// Identifies the site in the device's add and remove route calls. It stays -1 from the
        /// constructor until something assigns it.
        /// </summary>
        [JsonPropertyName("ProxySiteId")]
        public long ProxySiteId { get; set; }

        /// <summary>
        /// Native handle from shim_connect, or 0 after CloseTunnel or a failed connect.
        /// </summary>
        public uint Tunnel
        {
            get { return _tunnel; }
        }

        /// <summary>
        /// Returns host unchanged when it already parses as an IP address. Otherwise it returns one
        /// address from the DNS answer, or an empty string when resolution fails with a socket or
        /// I/O error. Connect compares the result with the hostname to decide whether to pass the
        /// hostname along as well.
        /// </summary>
        private string Lookup(string host)
        {
            if (IPAddress.TryParse(host, out _))
            {
                return host;
            }

            try
            {
                DNSLookup.Resolve(host, 10, out var hostInfo);
                // When the name has several addresses, each call may pick a different one, which
                // spreads connects across them.
                Random r = new Random();

                return hostInfo.AddressList[r.Next(0, hostInfo.AddressList.Length)].ToString();
            }
            catch (System.Net.Sockets.SocketException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
            }
            catch (AggregateException e)
            {
                // Handle marks socket errors as dealt with. If any inner exception has another
                // type, a new AggregateException holding those exceptions is thrown out of Lookup.
                e.Handle(e =>
                {
                    if (e is System.Net.Sockets.SocketException)
                    {
                        SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                        return true;
                    }
                    return false;
                });
            }
            catch (System.IO.IOException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);

            }

            // Reached only after a logged failure. Connect then goes on with an empty IP and the
            // hostname as host.
            return "";
        }

        /// <summary>
        ///  Pick a gateway to use. A weighted random choice is made among the gateways
        ///  that have not been dead recently and have the lowest number of unhealthy apps.
        ///
        ///  If none qualifies, the first gateway that never died is returned, otherwise the
        ///  gateway that died longest ago, or the one with the fewest unhealthy apps.
        /// </summary>
        private VpnGateway PickGateway()
        {
            // The fewest unhealthy apps of any gateway; only gateways at
            // that minimum are candidates.
            var minUnhealthyApps = Gateways.Min(gw => gw.AppsUnhealthy);

            // Gateways.Min above needs a non-empty list, and Connect checks for that before
            // calling. A gateway counts as alive again 30 seconds after DeadAt, and a DeadAt of
            // DateTime.MinValue is always far enough back.
            var weightSum = 0;
            foreach (var gateway in Gateways)
            {
                if (DateTime.Now.Subtract(gateway.DeadAt).TotalSeconds >= 30 && gateway.AppsUnhealthy <= minUnhealthyApps)
                {
                    weightSum += gateway.Weight;
                }
            }

            // A sum of zero skips to the fallbacks. That happens when no gateway qualifies or
            // every qualifying gateway has weight 0.
            if (weightSum > 0)
            {
                var random = new Random();
                // The second loop walks the same candidates and adds up their weights, returning
                // the first one whose running sum exceeds idx. Example: weights 1 and 3 give
                // weightSum 4, so idx 0 picks the first gateway and idx 1 to 3 pick the second.
                var idx = random.Next(0, weightSum);

                weightSum = 0;
                foreach (var gateway in Gateways)
                {
                    if (DateTime.Now.Subtract(gateway.DeadAt).TotalSeconds >= 30 && gateway.AppsUnhealthy <= minUnhealthyApps)
                    {
                        weightSum += gateway.Weight;
                        if (weightSum > idx)
                        {
                            return gateway;
                        }
                    }
                }
            }

            foreach (var gateway in Gateways)
            {
                if (gateway.DeadAt == DateTime.MinValue)
                {
                    return gateway;
                }
            }

            // Both Aggregate calls replace the kept gateway only on a strict comparison, so among
            // equal gateways the earliest in the list wins.
            if (minUnhealthyApps == 0)
            {
                return Gateways
                    .Aggregate((VpnGateway)null, (best, next) => best is null || best.DeadAt > next.DeadAt ? next : best, best => best);
            }
            else
            {
                return Gateways
                    .Aggregate((VpnGateway)null, (best, next) => best is null || best.AppsUnhealthy > next.AppsUnhealthy ? next : best, best => best);
            }
        }

        /// <summary>
        /// Picks a gateway, connects to it, reports the outcome to the device through SetSiteStatus
        /// and returns the driver's error code. On failure the gateway gets a fresh DeadAt, so
        /// PickGateway passes it over for the next 30 seconds.
        /// </summary>
        public VpnErrorCode Connect(string p12, string ca)
        {
            // A site that names no gateway has none to pick, so it stays down.
            if (Gateways.Count == 0)
            {
                _proxyVpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.ConnectionFailed);
                return VpnErrorCode.ConnectionFailed;
            }

            _currentVpnGateway = PickGateway();
            // Old health counts and the death mark of the chosen gateway are cleared before trying
            // it. That way a failure below records a new DeadAt, and a success starts with no
            // health report.
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;

            _currentIP = Lookup(_currentVpnGateway.Hostname);
            // Lookup returns the hostname itself only when it is an IP literal, and in that case
            // no separate host name is sent.
            if (_currentIP != _currentVpnGateway.Hostname)
            {
                // _currentIP will be used as host towards Controller, as Gateway does not resolve it's FQDN properly if no route towards it exists.
                _currentHost = _currentVpnGateway.Hostname;
            }
            else
            {
                _currentHost = "";
            }

            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));
            // Only the exact protocol strings "dtls" and "quic" set the two transport flags; any
            // other value leaves both false. All three SPA arguments are null when
            // SpaConfigWithMode is null.
            _tunnel = SslWrapper.shim_connect(
                                Name,
                                _currentHost,
                                _currentIP,
                                _currentVpnGateway.Port,
                                30,
                                true,
                                ((_currentVpnGateway!.Protocol!).Equals("dtls")),
                                ((_currentVpnGateway!.Protocol!).Equals("quic")),
                                p12,
                                ca,
                                SpaConfigWithMode?.Mode.ToLower(),
                                SpaConfigWithMode?.Name,
                                SpaConfigWithMode?.Key,
                                null, // challengeResponseType
                                Utility.Version.ApplicationVersion.Current().Version,
                                out VpnDriverError vpnDriverError);

            // A zero handle or any driver error counts as failure. A handle returned together with
            // an error is disconnected, so no half-open tunnel is kept.
            if (_tunnel == 0 || vpnDriverError.VpnErrorCode != VpnErrorCode.None)
            {
                _currentVpnGateway.DeadAt = DateTime.Now;
                _proxyVpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, vpnDriverError.VpnErrorCode);
                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connection to {_currentHost} ({_currentIP}) failed: {VpnDriverErrorExtensions.ToLogString(vpnDriverError)}"));

                if (_tunnel != 0)
                {
                    SslWrapper.shim_disconnect(_tunnel);
                    _tunnel = 0;
                }
            }
            else
            {
                // Connected reflects only the transport. The site moves to Up when the gateway's
                // READY control message reaches HandleControlPacket.
                _proxyVpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None);
                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connection opened with {_currentHost} ({_currentIP})"));
            }

            return vpnDriverError.VpnErrorCode;
        }

        /// <summary>
        /// Writes a log line when a tunnel is open and changes no state. CloseTunnel is what
        /// disconnects.
        /// </summary>
        public void Logout()
        {
            if (_tunnel != 0)
            {
                Log.Info(LogExtensions.CreateCallerLog(_debugName, "Logging out from Site '" + Name + "'"));
            }
        }

        /// <summary>
        /// Reports the site Down unless sendStatus is false, clears the rules flag and disconnects
        /// any open tunnel. The handle is copied and _tunnel set to 0 before shim_disconnect, so
        /// from then on Tunnel reads 0 and a repeated call skips the disconnect.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
                _proxyVpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None);
            _tunnelRulesReady = false;
            if (_tunnel == 0)
            {
                // empty
            }
            else
            {

                Log.Info(LogExtensions.CreateCallerLog(_debugName, "Closing VpnTunnel from Site '" + Name + "'"));
                var tunnel = _tunnel;
                _tunnel = 0;
                SslWrapper.shim_disconnect(tunnel);
            }
        }

        private static bool IsIP4Routeable(byte[] addr) => (addr[0] != 0 && addr[0] != 127 &&
                    ((addr[0] != 255) || (addr[1] != 255) || (addr[2] != 255) || (addr[3] != 255)) &&
                    ((addr[0] & 0xF0) != 0xE0) && ((addr[0] != 169) || (addr[1] != 254)));

        /// <summary>
        /// Rejects multicast ff00::/8, link-local fe80::/10, addresses starting with bytes 0x20
        /// 0x01 or 0x20 0x02 (2001::/16 and 2002::/16), the unspecified address :: and loopback
        /// ::1.
        /// </summary>
        private static bool IsIP6Routeable(byte[] addr)
        {
            if (((addr[0] == 255) || ((addr[0] == 254) && ((addr[1] & 0xC0) == 0x80)) ||
                        ((addr[0] == 32) && ((addr[1] == 1) || (addr[1] == 2)))))
            {
                return false;
            }

            int i;
            // The loop stops at the first nonzero byte. An i of 16 means all bytes are zero, and
            // an i of 15 with a last byte of 1 means ::1.
            for (i = 0; i < 16; i++)
            {
                if (addr[i] != 0) break;
            }
            if ((i == 16) || ((i == 15) && addr[15] == 1)) return false;

            return true;
        }

        /// <summary>
        /// Decodes one control frame. Byte 0 is the type (not checked here), byte 1 the subtype,
        /// bytes 2-3 a big-endian payload length, and the payload starts at byte 4. Unknown
        /// subtypes are ignored. Connect must already have set the current gateway, because READY
        /// and app-health messages use it.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {

            if (len < CTRL_MSG_HDR_SIZE)
            {
                return;
            }

            int payLen;
            // With checkHeader, the header length must match the buffer length exactly; for
            // example, len 9 needs bytes 2-3 to be 0 and 5. Without it the length bytes are
            // ignored, which the reassembled fragment relies on because its length bytes are zero.
            if (checkHeader)
            {
                payLen = packet[2] * 256 + packet[3];

                if (CTRL_MSG_HDR_SIZE + payLen != len)
                {
                    Log.Info(LogExtensions.CreateCallerLog(_debugName, "Invalid control packet."));
                    return;
                }
            }
            else
            {
                payLen = len - CTRL_MSG_HDR_SIZE;
            }

            switch (packet[1])
            {
                case VpnSubTypeReady:
                    // Control tunnel ready
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "READY"));
                    // Reports Up with the same gateway, host and IP that Connect chose.
                    _proxyVpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None);
                    break;
                case VpnSubTypeIpStates:
                    break;
                case VpnSubTypePing:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PING"));
                    // The ping is echoed back in place with only the subtype changed. The caller's
                    // buffer is therefore modified, and the reply carries the ping's own payload.
                    packet[1] = VpnSubTypePong;
                    SslWrapper.shim_write(_tunnel, packet, len);
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Sent PONG back"));
                    break;
                case VpnSubTypePong:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PONG"));
                    break;
                case VpnSubTypeRulesInPlace:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "RULES"));
                    if (!_tunnelRulesReady)
                    {
                        // CloseTunnel clears this flag again.
                        _tunnelRulesReady = true;
                    }
                    break;
                case VpnSubTypeJsonRpc:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "JSONRPC"));
                    // A JSON-RPC payload needs its compression byte plus at least one byte of
                    // data.
                    if (payLen < 2)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Empty JSONRPC Packet."));
                        break;
                    }

                    byte compression = packet[CTRL_MSG_HDR_SIZE];
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{compression}'"));
                    var pkt = packet;
                    var pos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    // From here payLen counts only the data after the compression byte.
                    payLen--;
                    if (compression == Uncompressed)
                    {
                        // empty
                    }
                    else if (compression == ZlibCompression)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed SendTo"));
                        // The output buffer is 64 times the packed size, so 200 packed bytes allow
                        // up to 12800 bytes of text. shim_unpack returns the unpacked length, or a
                        // negative value that drops the message.
                        byte[] unpackedPacket = new byte[payLen * 64];
                        var unpackedLen = SslWrapper.shim_unpack(compression, pkt, pos, payLen, unpackedPacket, unpackedPacket.Length);
                        if (unpackedLen < 0)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack SendTo"));
                            break;
                        }

                        payLen = unpackedLen;
                        pkt = unpackedPacket;
                        pos = 0;
                    }
                    else
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                        break;
                    }

                    // Uncompressed text is read straight from the frame, starting after the
                    // compression byte.
                    _proxyVpnDevice.SendTo(Name, Encoding.UTF8.GetString(pkt, pos, payLen));

                    break;
                case VpnSubTypeExcludedRoutes:
                case VpnSubTypeRoutes:

                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "ROUTES"));

                    // If feature disabled, do nothing.
                    if (!EntitlementBasedRouting)
                    {
                        break;
                    }

                    // An empty payload is read as uncompressed with no entries. It yields an empty
                    // list and so withdraws every dynamic route of that kind.
                    byte routecomp = payLen > 0 ? packet[CTRL_MSG_HDR_SIZE] : Uncompressed;
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{routecomp}'"));
                    pkt = packet;
                    pos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    var dataLen = payLen > 0 ? (payLen - 1) : 0;
                    if (routecomp == Uncompressed)
                    {
                        // empty
                    }
                    else if (routecomp == ZlibCompression)
                    {

                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed routes"));

                        byte[] unpackedPacket = new byte[dataLen * 64];
                        dataLen = SslWrapper.shim_unpack(routecomp, pkt, pos, dataLen, unpackedPacket, unpackedPacket.Length);
                        if (dataLen < 0)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack routes"));
                            break;
                        }

                        pkt = unpackedPacket;
                        pos = 0;
                    }
                    else
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                        break;
                    }

                    List<string> routes = new List<string>();
                    var posEnd = dataLen + pos;
                    while (pos < posEnd)
                    {
                        if (pos + 2 > posEnd)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short route data in ROUTES message, {pos}/{posEnd}"));
                            break;
                        }
                        int family = pkt[pos];
                        int bits = pkt[pos + 1];
                        pos += 2;

                        string newroute = null;
                        if (family == IpRouteInet4 && bits <= 32)
                        {
                            if (pos + 4 > posEnd)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv4 route data in ROUTES message, {pos}/{posEnd}"));
                                break;
                            }
                            byte[] rt = new byte[4];
                            Array.Copy(pkt, pos, rt, 0, 4);
                            // Entries with prefix length 0, with a non-routable address, or on a
                            // site without Ip4 are skipped, and pos still moves past them.
                            if (Ip4 is not null && bits > 0 && IsIP4Routeable(rt))
                            {
                                // Concat prefix to dynamic routes.
                                newroute = new IPAddress(rt)?.ToString() + "/" + bits.ToString();
                            }
                            pos += 4;
                        }
                        else if (family == IpRouteInet6 && bits <= 128)
                        {
                            if (pos + 16 > posEnd)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv6 route data in ROUTES message, {pos}/{posEnd}"));
                                break;
                            }
                            byte[] rt = new byte[16];
                            Array.Copy(pkt, pos, rt, 0, 16);
                            if (Ip6 is not null && bits > 0 && IsIP6Routeable(rt))
                            {
                                // Concat prefix to dynamic routes.
                                newroute = new IPAddress(rt)?.ToString() + "/" + bits.ToString();
                            }
                            pos += 16;
                        }
                        else
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got illegal address family"));
                            break;
                        }

                        // Skip adding duplicate dynamic route items.
                        if (newroute is not null && !routes.Exists(x => x.Equals(newroute)))
                        {
                            routes.Add(newroute);
                            Log.Debug("Got dynamic route: " + newroute);
                        }
                    }
                    // Byte 1 chooses the list: excluded routes for VpnSubTypeExcludedRoutes,
                    // normal routes otherwise.
                    UpdateDynamicRoutes(routes, packet[1] == VpnSubTypeExcludedRoutes);
                    break;
                case VpnSubTypeFragment:

                    // Fragments are not compressed. Payload is atleast 6 (fragment hdr) + 1 (data).
                    if (payLen <= CTRL_FRAGMENT_HDR_SIZE)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Too short fragment"));
                        // A bad fragment discards any partial reassembly, so the next fragment
                        // must begin a new message.
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }

                    // Payload layout: byte 4 is the inner subtype, byte 5 the inner compression,
                    // bytes 6-9 a big-endian count of the bytes that follow this fragment, and
                    // then the data. SendTo fills bytes 6-9 the same way.
                    uint fragmentOffset = GetUInt32(packet, CTRL_MSG_HDR_SIZE + CTRL_MSG_HDR_SIZE - 2);
                    // Data in this fragment is the payload minus the 6-byte fragment header, e.g.
                    // payLen 1006 gives 1000 data bytes.
                    uint fragmentLen = (uint)(payLen - CTRL_FRAGMENT_HDR_SIZE);
                    // fragmentEnd is the number of bytes still to come, counting this fragment.
                    // Example: a 150000-byte message sent as 65529, 65529 and 18942 bytes carries
                    // counts 84471, 18942 and 0, which give fragmentEnd values of 150000, 84471
                    // and 18942.
                    ulong fragmentEnd = (ulong)fragmentOffset + fragmentLen;

                    // A position of 0 means no message is in progress, so this fragment opens one
                    // and its fragmentEnd is the full length. Otherwise fragmentEnd must equal the
                    // bytes still missing; for example, after 65529 of 150000 bytes the next
                    // fragment must give 84471.
                    if (fragmentPacketPos == 0)
                    {
                        // The announced total must fit in a single array.
                        if (fragmentEnd > (ulong)(Array.MaxLength - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE))
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Too large fragmented packet"));
                            fragmentPacket = null;
                            break;
                        }

                        fragmentSubtype = packet[CTRL_MSG_HDR_SIZE];
                        fragmentCompression = packet[CTRL_MSG_HDR_SIZE + 1];
                        fragmentTotalLength = (uint)fragmentEnd;
                        // The first allocation holds the 5 header bytes plus only this fragment's
                        // data.
                        fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentLen];
                    }
                    // Start over if the fragment does not fit or has unexpected length.
                    else if ((packet[CTRL_MSG_HDR_SIZE] != fragmentSubtype) ||
                        (packet[CTRL_MSG_HDR_SIZE + 1] != fragmentCompression) ||
                        (fragmentTotalLength - fragmentPacketPos != fragmentEnd))
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Out of order fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }

                    // The buffer grows with the data received rather than with the announced total.
                    var neededLength = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)(fragmentPacketPos + fragmentLen);
                    // The buffer grows by doubling but never beyond the header plus the announced
                    // total. For 150000 bytes in 65529-byte pieces the sizes are 65534, then
                    // 131068, then 150005.
                    if (fragmentPacket.Length < neededLength)
                    {
                        var fullLength = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)fragmentTotalLength;
                        Array.Resize(ref fragmentPacket, (int)Math.Min(fullLength, Math.Max(neededLength, 2L * fragmentPacket.Length)));
                    }

                    // Data goes in after a 5-byte gap, which is filled later with a rebuilt header
                    // and the compression byte.
                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos, fragmentLen);
                    fragmentPacketPos += fragmentLen;

                    // Send packet upstream when last fragment has been received.
                    if (fragmentPacketPos == fragmentTotalLength)
                    {

                        // The rebuilt frame looks like an unfragmented message of the inner
                        // subtype, with its compression byte at index 4. The length bytes can stay
                        // zero because the nested call does not check the header, and there payLen
                        // becomes the total plus one.
                        fragmentPacket[0] = VpnTypeCtrl;           // Type
                        fragmentPacket[1] = fragmentSubtype;       // Message type
                        fragmentPacket[2] = fragmentPacket[3] = 0; // Length
                        fragmentPacket[4] = fragmentCompression;   // Compression

                        // Call recursively with the reassembled packet.
                        HandleControlPacket(fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)fragmentTotalLength);

                        // State is cleared only after the nested call returns, so the message is
                        // handled once and the next fragment starts fresh.
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                    }
                    break;
                case VpnSubTypeStatistics:
                    break;
                case VpnSubTypeAppHealth:
                    // Health reports are used only when there is another gateway to switch to;
                    // with a single gateway they are ignored.
                    if (Gateways.Count > 1)
                    {
                        // The payload is 9 bytes: one leading byte that is skipped, then the
                        // big-endian total app count and the unhealthy app count.
                        if (payLen == 9)
                        {
                            _currentVpnGateway.AppsTotal = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 1);
                            _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 5);
                            _currentVpnGateway.AppsHealthTime = DateTime.Now;
                            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));

                            // A false result asks the device to reconnect this site.
                            if (!CheckAppHealth())
                            {
                                _proxyVpnDevice.ReconnectSite(this);
                            }
                        }
                        else
                        {
                            Log.Warn(LogExtensions.CreateCallerLog(_debugName,"Bad apphealth message"));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns false when some gateway that has not died in the last 120 seconds reports fewer
        /// unhealthy apps than the current gateway. The current gateway can never trigger this
        /// against itself.
        /// </summary>
        public bool CheckAppHealth()
        {
            var now = DateTime.Now;
            foreach (var gateway in Gateways)
            {
                // Reports older than 600 seconds are cleared first, so such a gateway reads 0
                // below and compares as fully healthy. Example: the current gateway has 3
                // unhealthy apps, and another reported 2 eleven minutes ago with DeadAt MinValue;
                // the other is reset to 0 and the method returns false.
                if (gateway.AppsHealthTime > DateTime.MinValue && (now.Subtract(gateway.AppsHealthTime).TotalSeconds > 600))
                {
                    Log.Info(LogExtensions.CreateCallerLog(_debugName, "Reset AppHealth for gateway with id '" + gateway.Id + "'"));
                    gateway.AppsTotal = 0;
                    gateway.AppsUnhealthy = 0;
                    gateway.AppsHealthTime = DateTime.MinValue;
                }
            }

            foreach (var gateway in Gateways)
            {
                if ((now.Subtract(gateway.DeadAt).TotalSeconds > 120) && gateway.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
                {
                    Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Unhealthy gateway detected"));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads four bytes big-endian starting at pos; for example, 00 00 01 02 gives 258.
        /// </summary>
        private uint GetUInt32(byte[] buffer, int pos)
        {
            return ((uint)buffer[pos] << 24) | ((uint)buffer[pos + 1] << 16) | ((uint)buffer[pos + 2] << 8) | ((uint)buffer[pos + 3]);
        }

        /// <summary>
        /// Compares the freshly parsed list with the stored list of the same kind and tells the
        /// device about each change under ProxySiteId.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes, bool excluded)
        {

            // Make sure existing dynamic routes (for this site) are still valid.
            var currentRoutes = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;
            // Routes no longer sent are withdrawn first, then routes that are new are added; routes
            // among the site's static Routes are neither added nor withdrawn.
            foreach (var route in currentRoutes)
            {
                if (!routes.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Route '" + route + "' was removed, removing from SdpProxy"));
                    if (excluded)
                    {
                        _proxyVpnDevice.RemoveSiteExcludedRoute(ProxySiteId, route);
                    }
                    else
                    {
                        _proxyVpnDevice.RemoveSiteRoute(ProxySiteId, route);
                    }
                }
            }

            // Add new routes.
            foreach (var route in routes)
            {
                if (!currentRoutes.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Route '" + route + "' was added, updating in SdpProxy"));
                    if (excluded)
                    {
                        _proxyVpnDevice.AddSiteExcludedRoute(ProxySiteId, route);
                    }
                    else
                    {
                        _proxyVpnDevice.AddSiteRoute(ProxySiteId, route);
                    }
                }
            }

            // Replace copy with new data.
            if (excluded)
            {
                // The caller's list object itself becomes the stored list, so DynamicRoutes and
                // DynamicExcludedRoutes return a new instance after every update.
                _dynamicExcludedRoutes = routes;
            }
            else
            {
                _dynamicRoutes = routes;
            }
        }

        /// <summary>
        /// Sends one JSON-RPC message over the current tunnel and returns true only when every byte
        /// was written. Texts over 100 bytes are zlib-packed. Payloads too large for the 16-bit
        /// length field are split into fragments.
        /// </summary>
        public bool SendTo(string msg)
        {
            byte[] inner = Encoding.UTF8.GetBytes(msg);
            var len = inner.Length;

            var packet = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + len];

            packet[0] = VpnTypeCtrl;
            packet[1] = VpnSubTypeJsonRpc;
            packet[4] = Uncompressed;

            Buffer.BlockCopy(inner, 0, packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, len);

            if (len > 100)
            {
                // Packed output overwrites the text copy in the frame and is capped at the
                // original length. The compression byte changes only when packing returns a
                // positive length; otherwise it stays uncompressed.
                var packedLen = SslWrapper.shim_pack(ZlibCompression, inner, len, packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, len);
                if (packedLen > 0)
                {
                    len = packedLen;
                    packet[4] = ZlibCompression;
                }
            }
            // Include type in length.
            len++;

            // A DTLS gateway gets nothing larger than one 16384-byte TLS record, header included.
            // For example, 16381 payload bytes plus the 4 header bytes make 16385, and the send is
            // refused. This uses the gateway chosen by the last Connect.
            if (len + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol!.Equals("dtls"))
            {
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Packet size too large for DTLS: {len + CTRL_MSG_HDR_SIZE}"));
                return false;
            }

            // sendbuffer is 65539
            if (len > MAX_PACKET_SIZE - CTRL_MSG_HDR_SIZE)
            {

                // Fragment the packet.
                var fragmentSent = 0;
                len--; // Exclude type

                // Fragmenting happens when the payload exceeds 65535 bytes. One buffer is reused
                // for every fragment: a 4-byte header, a 6-byte fragment header and up to 65529
                // data bytes, so each fragment's payload length of at most 65535 still fits the
                // 16-bit field.
                var fragment = new byte[MAX_PACKET_SIZE];

                while (fragmentSent < len)
                {
                    fragment[0] = VpnTypeCtrl;
                    fragment[1] = VpnSubTypeFragment;

                    var fragmentlen = len - fragmentSent;
                    if (fragmentlen > MAX_FRAGMENT_DATA_LEN)
                    {
                        fragmentlen = MAX_FRAGMENT_DATA_LEN;
                    }
                    fragment[2] = (byte)((fragmentlen + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    fragment[3] = (byte)((fragmentlen + CTRL_FRAGMENT_HDR_SIZE) % 256);

                    fragment[4] = VpnSubTypeJsonRpc;      // Fragment type
                    fragment[5] = packet[4];              // Fragment compression

                    // forward counts the data bytes still to send after this fragment, and 0 marks
                    // the last one. It is the count HandleControlPacket reads at bytes 6-9.
                    var forward = len - fragmentSent - fragmentlen;
                    fragment[6] = (byte)((forward >> 24) & 0xFF);
                    fragment[7] = (byte)((forward >> 16) & 0xFF);
                    fragment[8] = (byte)((forward >> 8) & 0xFF);
                    fragment[9] = (byte)(forward & 0xFF);

                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentSent, fragment, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentlen);

                    var written = SslWrapper.shim_write(_tunnel, fragment, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragmentlen);
                    // A short write ends the send at once; fragments already written are not taken
                    // back.
                    if (written != (CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragmentlen))
                    {
                        return false;
                    }

                    fragmentSent += fragmentlen;
                }

                return true;
            }

            // An unfragmented frame's header length is the compression byte plus the data, written
            // big-endian.
            packet[2] = (byte)(len / 256);
            packet[3] = (byte)(len % 256);

            return SslWrapper.shim_write(_tunnel, packet, CTRL_MSG_HDR_SIZE + len) == (CTRL_MSG_HDR_SIZE + len);
        }

        private ProxyVpnDevice _proxyVpnDevice;
        private const string _debugName = "VPN Proxy Site";
        /// <summary>
        /// The header holds the type, the subtype and a two-byte big-endian payload length.
        /// </summary>
        private const int CTRL_MSG_HDR_SIZE = 4;
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// Sits inside a fragment's payload: inner subtype, inner compression and a four-byte
        /// remaining count.
        /// </summary>
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;
        /// <summary>
        /// This is the largest TLS record plaintext and serves as the DTLS send limit.
        /// </summary>
        private const int TLS_RECORD_SIZE = 16384;
        /// <summary>
        /// 65535 minus the 6-byte fragment header, so a fragment's payload length fits in 16 bits.
        /// </summary>
        private const int MAX_FRAGMENT_DATA_LEN = 65529;
        /// <summary>
        /// The 4-byte header plus the largest 16-bit payload length.
        /// </summary>
        private const int MAX_PACKET_SIZE = 65539;

        /// <summary>
        /// Written as byte 0 of every frame built by SendTo and by fragment reassembly.
        /// </summary>
        private const byte VpnTypeCtrl = 0xFA;
        /// <summary>
        /// Subtype values carried in byte 1 of a control frame.
        /// </summary>
        private const byte VpnSubTypeReady = 0;
        private const byte VpnSubTypeStatistics = 1;
        private const byte VpnSubTypePing = 2;
        private const byte VpnSubTypePong = 3;
        private const byte VpnSubTypeRulesInPlace = 4;
        private const byte VpnSubTypeRoutes = 5;
        private const byte VpnSubTypeIpStates = 6;
        private const byte VpnSubTypeJsonRpc = 7;
        private const byte VpnSubTypeFragment = 8;
        private const byte VpnSubTypeAppHealth = 9;
        private const byte VpnSubTypeExcludedRoutes = 10;

        /// <summary>
        /// Values of the compression byte. Only these two are handled; any other value drops the
        /// message.
        /// </summary>
        private const byte Uncompressed = 0x00;
        private const byte ZlibCompression = 0x02;

        /// <summary>
        /// Family bytes that open each entry of a route message.
        /// </summary>
        private const byte IpRouteInet4 = 4;
        private const byte IpRouteInet6 = 6;

        private uint _tunnel;
        /// <summary>
        /// Set by Connect and read by control-packet handling and SendTo. It is null before the
        /// first Connect.
        /// </summary>
        private VpnGateway _currentVpnGateway;
        /// <summary>
        /// _currentHost is empty when the gateway hostname is an IP literal, and _currentIP is
        /// empty when lookup failed.
        /// </summary>
        private string _currentHost;
        private string _currentIP;
        private bool _tunnelRulesReady;

        // Used when reassembling fragmented packets from the gateway.
        private byte[] fragmentPacket;
        /// <summary>
        /// Bytes of the current fragmented message received so far; 0 means none is in progress.
        /// </summary>
        private uint fragmentPacketPos;
        /// <summary>
        /// Full length of the message being reassembled, taken from its first fragment.
        /// </summary>
        private uint fragmentTotalLength;
        /// <summary>
        /// Inner subtype and compression from the first fragment; later fragments must match both.
        /// </summary>
        private byte fragmentSubtype;
        private byte fragmentCompression;

        // Dynamic routes and dynamic exclude routes
        private List<string> _dynamicRoutes;
        private List<string> _dynamicExcludedRoutes;
    }
}
