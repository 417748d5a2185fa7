using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// The session's token store. Setting the authentication or authorization data raises the
    /// matching event.
    /// </summary>
    public interface ITokenProvider
    {
        event ClaimsTokenUpdatedDelegate OnClaimsTokenUpdated;
        event ClaimsTokenExpiredDelegate OnClaimsTokenExpired;
        event EntitlementTokensUpdatedDelegate OnEntitlementTokensUpdated;

        ClaimsToken? ClaimsToken { get; set; }

        AuthenticationData? AuthenticationData { get; set; }

        AuthorizationData? AuthorizationData { get; set; }

        TokenValidity ClaimsTokenValidity { get; set; }

        TokenValidity EntitlementTokensValidity { get; set; }

        EntitlementToken? GetEntitlementToken(string siteId);

        /// <summary>
        /// Marks the claims or entitlement token with this id for renewal; false when no current
        /// token has it.
        /// </summary>
        bool UpdateTokenId(string tokenId);

        /// <summary>
        /// Asks for a refresh of the claims token with this id; false when it is not the current
        /// one.
        /// </summary>
        bool RefreshClaimsToken(string tokenId);

        void CleanUp();
    }
}
