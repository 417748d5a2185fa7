namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// A new RSA key pair for the VPN client certificate: the public key in a signing request (PEM)
    /// for the controller, the private key as PEM (PKCS#8) to join the signed certificate.
    /// </summary>
    public class KeyPair
    {
        public KeyPair(string publicKey, string privateKey)
        {
            PublicKey = publicKey;
            PrivateKey = privateKey;
        }

        public string PublicKey { get; }

        public string PrivateKey { get; }
    }
}
