namespace Shared.Client.Tokens;

/// <summary>
/// The controller's claims token: the raw string sent back in the bearer and its parsed payload.
/// </summary>
public class ClaimsToken
{
    public ClaimsToken(string token, ClaimsTokenInfo info)
    {
        Token = token;
        Info = info;
    }

    public string Token { get; }

    public ClaimsTokenInfo Info { get; }

    public override string ToString() => Info.ToString();
}
