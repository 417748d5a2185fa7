using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography;

public static class CertificateExtensions
{
    /// <summary>
    /// Lower-case hex SHA-256 thumbprint of a certificate given as PEM or as base64 DER.
    /// </summary>
    public static string GetSha256ThumbprintLower(this string certificate)
    {
        var trimmed = certificate.Trim();
        using var x509 = trimmed.StartsWith("-----BEGIN", StringComparison.Ordinal)
            ? X509Certificate2.CreateFromPem(trimmed)
            : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(trimmed));
        return Convert.ToHexStringLower(x509.GetCertHash(HashAlgorithmName.SHA256));
    }
}
