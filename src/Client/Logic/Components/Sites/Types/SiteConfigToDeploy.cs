/*
 * Builds a one-entry status map for a single site from a device's tunnel report, turning the VPN
 * status into status text and empty gateway fields into null.
 */
using System.Collections.Generic;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Turns a tunnel state reported by a VPN device into the client's site status entries.
    /// </summary>
    public static class SiteConfigToDeploy
    {
        public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string? gatewayId, string? gatewayHost,
            string? gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
        {
            // Up and Connected map to their texts and any other VPN status reads as disconnected;
            // empty strings become null, like a missing field.
            var siteStatus = new SiteStatus
            {
                Status = status switch
                {
                    VpnSiteStatus.Up => SiteStatus.Up,
                    VpnSiteStatus.Connected => SiteStatus.Connected,
                    _ => SiteStatus.Disconnected
                },
                GatewayId = string.IsNullOrEmpty(gatewayId) ? null : gatewayId,
                Host = string.IsNullOrEmpty(gatewayHost) ? null : gatewayHost,
                Ip = string.IsNullOrEmpty(gatewayIp) ? null : gatewayIp,
                VpnErrorCode = vpnErrorCode
            };
            return new Dictionary<string, SiteStatus> { [site] = siteStatus };
        }
    }
}
