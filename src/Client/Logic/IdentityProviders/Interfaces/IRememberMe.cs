namespace Shared.Client.Logic.IdentityProviders.Interfaces;

/// <summary>
/// A provider that can keep the user's sign-in (credentials) between sessions.
/// </summary>
public interface IRememberMe
{
    bool RememberMe { get; }
}
