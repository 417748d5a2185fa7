using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography;

public static class Crypto
{
    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 text.
    /// </summary>
    public static string ComputeSha256Hash(string text)
    {
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
