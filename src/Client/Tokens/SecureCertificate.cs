using System.Security.Cryptography.X509Certificates;

namespace Shared.Client.Tokens;

/// <summary>
/// A user certificate (or smart card) chosen for sign-in, known by its thumbprint, with the PIN
/// cached for it when PIN caching is on. The platform that lists it tells how to open its key.
/// </summary>
public class SecureCertificate
{
    private readonly Func<string?, X509Certificate2>? _open;

    public SecureCertificate(string id, string? name = null, bool requiresPin = false,
        Func<string?, X509Certificate2>? open = null)
    {
        Id = id;
        Name = name ?? id;
        RequiresPin = requiresPin;
        _open = open;
    }

    public string Id { get; }

    public string Name { get; }

    /// <summary>
    /// The key is locked with a PIN that the user has to give.
    /// </summary>
    public bool RequiresPin { get; }

    public string? CachedPin { get; set; }

    /// <summary>
    /// The certificate with its private key.
    /// </summary>
    /// <exception cref="System.Security.Cryptography.CryptographicException">If the PIN does not open the key.</exception>
    public X509Certificate2 Open(string? pin) =>
        _open?.Invoke(pin) ?? throw new NotSupportedException($"The key of certificate '{Id}' cannot be opened here.");

    public void RemoveCertificatePin()
    {
        CachedPin = null;
    }

    public override string ToString() => Id;
}
