namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Which certificate must be replaced: none, the VPN client certificate, or the CA by the
    /// controller's next CA.
    /// </summary>
    public enum CertificationForceUpdate
    {
        NoUpdate,
        VpnCert,
        NextCaCert
    }
}
