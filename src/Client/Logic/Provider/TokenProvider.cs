/*
 * Holds one session's sign-in and authorization results, the current claims token and the validity
 * of both token kinds, and turns changes to them into events. The AuthenticationData and
 * AuthorizationData setters feed new data in. UpdateTokenId and RefreshClaimsToken map a token id
 * reported by the controller to Expired or Expiring. The ClaimsTokenValidity setter raises the
 * expiry event. CleanUp returns everything to the empty state without raising any event.
 */
using System;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Token store of one session. New authentication data replaces the claims token and raises
    /// OnClaimsTokenUpdated; new authorization data makes the entitlement tokens valid and raises
    /// OnEntitlementTokensUpdated, whose handlers run one after the other before the setter returns.
    /// </summary>
    public class TokenProvider : ITokenProvider
    {
        /// <summary>
        /// Besides being exposed, this is the event argument when the ClaimsToken setter announces
        /// a replacement; while it is null, a replacement is stored silently.
        /// </summary>
        private AuthenticationData? _authenticationData;
        private ClaimsToken? _claimsToken;
        private AuthorizationData? _authorizationData;
        /// <summary>
        /// Backing field, so the setter can detect a transition; CleanUp writes it directly to
        /// reset without raising OnClaimsTokenExpired.
        /// </summary>
        private TokenValidity _claimsTokenValidity;

        public event ClaimsTokenUpdatedDelegate OnClaimsTokenUpdated;
        public event ClaimsTokenExpiredDelegate OnClaimsTokenExpired;
        public event EntitlementTokensUpdatedDelegate OnEntitlementTokensUpdated;

        /// <summary>
        /// A claims token replacing one of the same sign-in (a remedy's answer) is announced too.
        /// </summary>
        public ClaimsToken? ClaimsToken
        {
            get => _claimsToken;
            set
            {
                // A first token, or clearing to null, is not announced. The event argument still
                // carries the claims token from sign-in, so the new token is only readable from
                // this property.
                var replaced = _claimsToken != null && value != null && _authenticationData != null;
                _claimsToken = value;
                if (replaced)
                {
                    OnClaimsTokenUpdated?.Invoke(_authenticationData!);
                }
            }
        }

        public AuthenticationData? AuthenticationData
        {
            get => _authenticationData;
            set
            {
                _authenticationData = value;
                // Null clears the data but leaves the claims token and its validity as they were.
                if (value == null)
                {
                    return;
                }

                // The field is written directly so the ClaimsToken setter's replacement
                // announcement does not fire too, and validity is set before the event so handlers
                // already see Valid.
                _claimsToken = value.ClaimsToken;
                ClaimsTokenValidity = TokenValidity.Valid;
                OnClaimsTokenUpdated?.Invoke(value);
            }
        }

        public AuthorizationData? AuthorizationData
        {
            get => _authorizationData;
            set
            {
                _authorizationData = value;
                // Null clears the data without touching EntitlementTokensValidity.
                if (value == null)
                {
                    return;
                }

                EntitlementTokensValidity = TokenValidity.Valid;
                var handlers = OnEntitlementTokensUpdated;
                if (handlers == null)
                {
                    return;
                }

                // Each handler is invoked on its own, so one that throws is logged and the rest
                // still run; GetResult blocks until each handler's task completes, so they run
                // strictly in order.
                foreach (EntitlementTokensUpdatedDelegate handler in handlers.GetInvocationList())
                {
                    try
                    {
                        handler(value).GetAwaiter().GetResult();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Handling new entitlement tokens failed. {e}");
                    }
                }
            }
        }

        public TokenValidity ClaimsTokenValidity
        {
            get => _claimsTokenValidity;
            set
            {
                // Only a transition into Expired raises the event: setting Expired twice in a row
                // raises it once.
                var changed = _claimsTokenValidity != value;
                _claimsTokenValidity = value;
                if (changed && value == TokenValidity.Expired)
                {
                    OnClaimsTokenExpired?.Invoke();
                }
            }
        }

        public TokenValidity EntitlementTokensValidity { get; set; }

        public EntitlementToken? GetEntitlementToken(string siteId)
        {
            // Matches by site name and returns the first match, or null when no authorization data
            // is held.
            return _authorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
        }

        public bool UpdateTokenId(string tokenId)
        {
            if (tokenId == null)
            {
                return false;
            }

            // The claims token is checked first, so an id matching both kinds marks only the
            // claims token.
            if (tokenId == ClaimsToken?.Info.TokenId)
            {
                Log.Info($"Claims token '{tokenId}' has to be renewed.");
                ClaimsTokenValidity = TokenValidity.Expired;
                return true;
            }

            // The null-conditional makes this bool?, so comparing with true treats missing
            // authorization data as no match.
            if (_authorizationData?.Tokens.Exists(token => token.TokenInfo.TokenId == tokenId) == true)
            {
                Log.Info($"Entitlement token '{tokenId}' has to be renewed.");
                EntitlementTokensValidity = TokenValidity.Expired;
                return true;
            }

            return false;
        }

        public bool RefreshClaimsToken(string tokenId)
        {
            // Expiring does not raise OnClaimsTokenExpired; only the Expired transition does.
            if (tokenId == null || tokenId != ClaimsToken?.Info.TokenId)
            {
                return false;
            }

            Log.Info($"Claims token '{tokenId}' has to be refreshed.");
            ClaimsTokenValidity = TokenValidity.Expiring;
            return true;
        }

        public void CleanUp()
        {
            // Going through the property with null never announces a replacement.
            ClaimsToken = null;
            _authenticationData = null;
            _authorizationData = null;
            _claimsTokenValidity = TokenValidity.Undefined;
            EntitlementTokensValidity = TokenValidity.Undefined;
        }
    }
}
