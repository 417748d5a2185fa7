namespace Shared.Vpn
{
    /// <summary>
    /// A site's tunnel: down, connected, or up once the gateway reports READY.
    /// </summary>
    public enum VpnSiteStatus
    {
        Down,
        Connected,
        Up
    }
}
