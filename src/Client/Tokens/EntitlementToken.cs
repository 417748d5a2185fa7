namespace Shared.Client.Tokens;

/// <summary>
/// One entitlement token: the raw string handed to the gateway and its parsed payload.
/// </summary>
public class EntitlementToken
{
    public EntitlementToken(string raw, SiteInfo siteInfo, TokenInfo tokenInfo, SiteEntitlements siteEntitlements)
    {
        Raw = raw;
        SiteInfo = siteInfo;
        TokenInfo = tokenInfo;
        SiteEntitlements = siteEntitlements;
    }

    public string Raw { get; }

    public SiteInfo SiteInfo { get; }

    public TokenInfo TokenInfo { get; }

    public SiteEntitlements SiteEntitlements { get; }
}
