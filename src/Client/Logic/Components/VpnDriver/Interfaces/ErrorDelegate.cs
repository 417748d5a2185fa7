/*
 * Handler signature for a VPN error: a VpnErrorCode plus its message text.
 */
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    public delegate void ErrorDelegate(VpnErrorCode code, string message);
}
