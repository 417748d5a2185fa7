/*
 * True only for BadClientCertificate; every other code, None included, gives false.
 */
namespace Shared.Vpn
{
    public static class VpnErrorCodeExtensions
    {
        public static bool IsBadClientCertificate(this VpnErrorCode code)
        {
            return code == VpnErrorCode.BadClientCertificate;
        }
    }
}
