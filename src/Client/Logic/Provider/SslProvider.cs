using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// RSA key pair for the VPN client certificate and its PKCS#12 once the controller signed it.
    /// </summary>
    public class SslProvider : ISslProvider
    {
        private const int KeySize = 2048;

        /// <summary>
        /// The public part is a certificate signing request (PKCS#10, PEM) signed with the new key;
        /// the controller puts the user's name into the certificate it issues.
        /// </summary>
        public KeyPair GenerateKeyPair()
        {
            using var rsa = RSA.Create(KeySize);
            var request = new CertificateRequest("CN=VPN client", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new KeyPair(request.CreateSigningRequestPem(), rsa.ExportPkcs8PrivateKeyPem());
        }

        /// <summary>
        /// signedCertificate is base64 DER or PEM; the result is the PKCS#12 (no password) as base64.
        /// </summary>
        public string CreateCertificate(KeyPair keyPair, string signedCertificate)
        {
            using var certificate = signedCertificate.Contains("-----BEGIN", StringComparison.Ordinal)
                ? X509Certificate2.CreateFromPem(signedCertificate)
                : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signedCertificate));
            using var rsa = RSA.Create();
            rsa.ImportFromPem(keyPair.PrivateKey);
            using var withKey = certificate.CopyWithPrivateKey(rsa);
            return Convert.ToBase64String(withKey.Export(X509ContentType.Pkcs12));
        }
    }
}
