/*
 * Formats a driver error for logs as name and number, e.g. "BadServerCertificate (2)".
 */
namespace Shared.Vpn
{
    public static class VpnDriverErrorExtensions
    {
        public static string ToLogString(this VpnDriverError error)
        {
            return $"{error.VpnErrorCode} ({(int)error.VpnErrorCode})";
        }
    }
}
