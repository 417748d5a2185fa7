// Stand-in for the controller server's time-based one-time passwords (RFC 6238: HMAC-SHA1, 30 s
// steps, 6 digits) on base32 secrets, as authenticator apps read them.
using System.Security.Cryptography;

namespace ControllerStub.Otp;

public static class Totp
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string NewSecret() =>
        string.Concat(RandomNumberGenerator.GetBytes(20).Chunk(5).SelectMany(chunk =>
        {
            var bits = chunk.Aggregate(0L, (value, b) => value << 8 | b);
            return Enumerable.Range(0, 8).Select(i => Alphabet[(int)(bits >> (35 - 5 * i)) & 31]);
        }));

    /// <summary>
    /// The code for a time; a code of the step before or after is accepted too.
    /// </summary>
    public static string Code(string secret, DateTimeOffset time)
    {
        var key = secret.ToUpperInvariant().Chunk(8).SelectMany(chunk =>
        {
            var bits = chunk.Aggregate(0L, (value, c) => value << 5 | (long)Alphabet.IndexOf(c));
            return Enumerable.Range(0, 5).Select(i => (byte)(bits >> (32 - 8 * i)));
        }).ToArray();
        var counter = BitConverter.GetBytes(time.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(counter);
        }

        var hash = HMACSHA1.HashData(key, counter);
        var offset = hash[^1] & 15;
        var value = (hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }

    public static bool Check(string secret, string? code) =>
        code != null && new[] { -30, 0, 30 }.Any(shift => Code(secret, DateTimeOffset.UtcNow.AddSeconds(shift)) == code.Replace(" ", ""));
}
