namespace Shared.Client.Tokens;

/// <summary>
/// A user certificate (or smart card) chosen for sign-in, known by its thumbprint, with the PIN
/// cached for it when PIN caching is on.
/// </summary>
public class SecureCertificate
{
    public SecureCertificate(string id)
    {
        Id = id;
    }

    public string Id { get; }

    public string? CachedPin { get; set; }

    public void RemoveCertificatePin()
    {
        CachedPin = null;
    }

    public override string ToString() => Id;
}
