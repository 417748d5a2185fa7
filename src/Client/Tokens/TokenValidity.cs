namespace Shared.Client.Tokens;

/// <summary>
/// Validity of the session's claims token or entitlement tokens; Undefined until a token exists.
/// </summary>
public enum TokenValidity
{
    Undefined,
    Valid,
    Expiring,
    Expired
}
