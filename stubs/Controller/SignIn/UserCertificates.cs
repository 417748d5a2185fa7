// Stand-in for the controller server's issuing of user certificates: at start it writes, for each
// user of a certificate identity provider, a certificate from its CA (name.crt) and the key
// (name.key, encrypted with the user's password as the PIN; plain when the password is empty).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ControllerStub.SignIn;

public static class UserCertificates
{
    private const string ClientAuthentication = "1.3.6.1.5.5.7.3.2";

    public static void Write(string folder, ControllerData data, X509Certificate2 ca)
    {
        Directory.CreateDirectory(folder);
        foreach (var user in data.Users.Where(user => data.FindIdentityProvider(user.IdentityProvider)?.Type == "Certificate"))
        {
            using var key = RSA.Create(2048);
            using var certificate = Issue(ca, $"CN={user.Username}", new PublicKey(key), ClientAuthentication);
            File.WriteAllText(Path.Combine(folder, $"{user.Username}.crt"), certificate.ExportCertificatePem());
            File.WriteAllText(Path.Combine(folder, $"{user.Username}.key"), user.Password.Length == 0
                ? key.ExportPkcs8PrivateKeyPem()
                : key.ExportEncryptedPkcs8PrivateKeyPem(user.Password,
                    new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 10_000)));
        }
    }

    /// <summary>
    /// A certificate from the CA for this subject and public key, valid for a year.
    /// </summary>
    public static X509Certificate2 Issue(X509Certificate2 ca, string subject, PublicKey publicKey, string usage)
    {
        var request = new CertificateRequest(new X500DistinguishedName(subject), publicKey, HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(usage) }, false));
        var now = DateTimeOffset.UtcNow;
        return request.Create(ca.SubjectName, X509SignatureGenerator.CreateForECDsa(ca.GetECDsaPrivateKey()!),
            now.AddMinutes(-5), now.AddYears(1), RandomNumberGenerator.GetBytes(16));
    }

    /// <summary>
    /// True when the certificate chains to the CA.
    /// </summary>
    public static bool IsIssuedBy(X509Certificate2 certificate, X509Certificate2 ca)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        return chain.Build(certificate);
    }
}
