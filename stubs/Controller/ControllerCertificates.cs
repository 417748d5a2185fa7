// Stand-in for the controller server's certificate authority: a CA and a server certificate for
// 127.0.0.1 and localhost, made at each start.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ControllerStub;

public class ControllerCertificates
{
    public ControllerCertificates()
    {
        var caRequest = new CertificateRequest("CN=Controller stand-in CA", ECDsa.Create(ECCurve.NamedCurves.nistP256),
            HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        Ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));

        var serverKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var serverRequest = new CertificateRequest("CN=127.0.0.1", serverKey, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        serverRequest.CertificateExtensions.Add(names.Build());
        serverRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        serverRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var signed = serverRequest.Create(Ca, now.AddDays(-1), now.AddYears(1), RandomNumberGenerator.GetBytes(16));
        Server = signed.CopyWithPrivateKey(serverKey);
    }

    /// <summary>
    /// With its private key, for signing.
    /// </summary>
    public X509Certificate2 Ca { get; }

    public X509Certificate2 Server { get; }

    /// <summary>
    /// The CA as the client receives it: base64 DER.
    /// </summary>
    public string CaBase64 => Convert.ToBase64String(Ca.RawData);

    /// <summary>
    /// Lower-case hex SHA-256 of the CA's DER, the caFingerprint of a profile link.
    /// </summary>
    public string CaFingerprint => Convert.ToHexStringLower(SHA256.HashData(Ca.RawData));
}
