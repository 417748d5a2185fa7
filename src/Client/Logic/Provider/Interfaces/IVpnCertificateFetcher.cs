/*
 * Returns a signed VPN certificate for the given RSA public key.
 */
namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface IVpnCertificateFetcher
    {
        string SignVpnCertificate(string rsaPublicKey);
    }
}
