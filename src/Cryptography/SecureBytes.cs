using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography;

/// <summary>
/// Secret bytes (a password) held apart from strings, so they are not logged or serialized by
/// accident; the bytes are zeroed on Dispose.
/// </summary>
public sealed class SecureBytes : IDisposable
{
    private readonly byte[] _bytes;

    public SecureBytes(string value)
    {
        _bytes = Encoding.UTF8.GetBytes(value);
    }

    private SecureBytes(byte[] bytes)
    {
        _bytes = bytes;
    }

    public SecureBytes Clone()
    {
        return new SecureBytes((byte[])_bytes.Clone());
    }

    /// <summary>
    /// The secret as text, for the moment it is sent.
    /// </summary>
    public string ToUnsecureString()
    {
        return Encoding.UTF8.GetString(_bytes);
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_bytes);
    }

    public override string ToString() => "***";
}
