namespace Shared.Base.Exceptions;

/// <summary>
/// The gateway rejected the entitlement token as invalid, expired or revoked; a new one is needed. TokenId names the rejected token.
/// </summary>
public class NewEntitlementTokenRequiredException : Exception
{
    public NewEntitlementTokenRequiredException(string message, Exception inner, string tokenId) : base(message, inner)
    {
        TokenId = tokenId;
    }

    public string TokenId { get; }
}
