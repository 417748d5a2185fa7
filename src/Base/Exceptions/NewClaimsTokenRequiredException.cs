namespace Shared.Base.Exceptions;

/// <summary>
/// The gateway rejected the claims token as expired or revoked; a new one is needed. TokenId names the rejected token.
/// </summary>
public class NewClaimsTokenRequiredException : Exception
{
    public NewClaimsTokenRequiredException(string message, Exception inner, string tokenId) : base(message, inner)
    {
        TokenId = tokenId;
    }

    public string TokenId { get; }
}
