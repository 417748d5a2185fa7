namespace Shared.Base.Exceptions;

/// <summary>
/// The gateway could not process the claims token. TokenId names the rejected token.
/// </summary>
public class ClaimsTokenInvalidException : Exception
{
    public ClaimsTokenInvalidException(string message, Exception inner, string tokenId) : base(message, inner)
    {
        TokenId = tokenId;
    }

    public string TokenId { get; }
}
