namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A cached smart-card PIN no longer unlocks the certificate.
/// </summary>
public class CryptographicCachedPinException : Exception
{
    public CryptographicCachedPinException(string message) : base(message)
    {
    }
}
