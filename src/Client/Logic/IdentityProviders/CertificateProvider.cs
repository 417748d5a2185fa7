using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with a user certificate: the request carries data signed with it.
/// </summary>
public class CertificateProvider : IdentityProvider
{
    public CertificateProvider(string name) : base(name)
    {
    }

    public SecureCertificate? SecureCertificate { get; set; }

    public SignedData? SignedData { get; set; }

    /// <summary>
    /// A certificate is chosen and its key opens without asking (no PIN, or a cached one).
    /// </summary>
    public override bool RequireUiAction =>
        SecureCertificate == null || SecureCertificate.RequiresPin && SecureCertificate.CachedPin == null;

    public override void DiscardToken(bool force = false)
    {
        SignedData = null;
    }

    /// <summary>
    /// Signs the sign-in data (the controller's host and the time) with the chosen certificate.
    /// </summary>
    /// <exception cref="CryptographicException">If the PIN does not open the key.</exception>
    public void Sign(string controllerHost, string? pin)
    {
        using var certificate = SecureCertificate!.Open(pin);
        using var key = certificate.GetRSAPrivateKey() ??
                        throw new CryptographicException($"Certificate '{SecureCertificate.Id}' has no RSA key.");
        var data = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["controller"] = controllerHost,
            ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });
        SignedData = new SignedData
        {
            Data = Convert.ToBase64String(data),
            Signature = Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
            Certificate = Convert.ToBase64String(certificate.RawData)
        };
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.SignedData = SignedData;
        return contract;
    }
}
