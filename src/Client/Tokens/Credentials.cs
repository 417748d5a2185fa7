using Shared.Cryptography;

namespace Shared.Client.Tokens;

/// <summary>
/// A user name and password for a credentials identity provider.
/// </summary>
public class Credentials
{
    public Credentials(string? username, SecureBytes? securePassword)
    {
        Username = username;
        SecurePassword = securePassword;
    }

    public string? Username { get; }

    public SecureBytes? SecurePassword { get; }

    /// <summary>
    /// The password as text, for the moment it is sent.
    /// </summary>
    public string? Password => SecurePassword?.ToUnsecureString();

    public bool IsNullOrEmpty() => string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password);
}
