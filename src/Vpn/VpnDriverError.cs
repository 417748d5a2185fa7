using System.Runtime.InteropServices;

namespace Shared.Vpn
{
    /// <summary>
    /// Filled by the TLS shim when a connect fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VpnDriverError
    {
        public VpnErrorCode VpnErrorCode;
    }
}
