namespace Shared.Client.Resources;

/// <summary>
/// The texts a sign-in shows for its kind of identity provider.
/// </summary>
public class AuthenticationDisplayMessages
{
    public AuthenticationDisplayMessages(string authenticationFailed)
    {
        AuthenticationFailed = authenticationFailed;
    }

    public string AuthenticationFailed { get; }
}
