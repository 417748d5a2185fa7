namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface ISslProvider
    {
        KeyPair GenerateKeyPair();

        /// <summary>
        /// Joins the controller-signed certificate with the key pair's private key; returns the
        /// PKCS#12 as base64.
        /// </summary>
        string CreateCertificate(KeyPair keyPair, string signedCertificate);
    }
}
