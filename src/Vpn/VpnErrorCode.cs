namespace Shared.Vpn
{
    /// <summary>
    /// Error codes of the VPN driver and the TLS shim; drivers send them as numbers.
    /// </summary>
    public enum VpnErrorCode
    {
        None = 0,
        BadClientCertificate = 1,
        BadServerCertificate = 2,
        BadCACertificate = 3,
        ServerNameError = 4,
        CrlMissing = 5,
        CrlCertRevoked = 6,
        ConnectionFailed = 7
    }
}
