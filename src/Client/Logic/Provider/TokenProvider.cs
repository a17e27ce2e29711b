/*
 * Holds the current claims token and authorization data, tracks how valid each is, and raises an
 * event whenever either is replaced. UpdateTokenId marks the matching token as expiring or expired
 * from a time-left value. For the claims token it also records when the token will be revoked, and
 * GetRevocationTime hands that out once as seconds remaining. CleanUp clears the recorded times
 * and both tokens, which also raises both events with null.
 */
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Provider
{
    public class TokenProvider : ITokenProvider
    {
        public event EntitlementTokensUpdated OnEntitlementTokensUpdated;

        public event ClaimsTokenUpdated OnClaimsTokenUpdated;

        public TokenValidity EntitlementTokensValidity { get; set; }

        public TokenValidity ClaimsTokenValidity { get; set; }

        /// <summary>
        /// Maps token ids to the local time they will be revoked, and is locked on itself.
        /// </summary>
        private Dictionary<string, DateTime> RevocationTime { get; }

        private ClaimsToken _claimsToken;
        public ClaimsToken ClaimsToken
        {
            get { return _claimsToken; }
            set
            {
                // A null token counts as expired and any other as valid, and this is set before
                // the event so handlers see the new validity.
                ClaimsTokenValidity = value == null ? TokenValidity.Expired : TokenValidity.Valid;
                _claimsToken = value;
                NotifyOnClaimsTokenUpdated(value);
            }
        }

        private AuthorizationData _authorizationData;
        public AuthorizationData AuthorizationData
        {
            get { return _authorizationData; }
            set
            {
                // Validity becomes Valid here even when the new value is null.
                EntitlementTokensValidity = TokenValidity.Valid;
                _authorizationData = value;
                NotifyOnEntitlementTokensUpdated(value);
            }
        }

        public TokenProvider()
        {
            RevocationTime = new Dictionary<string, DateTime>();
        }

        public void CleanUp()
        {
            lock (RevocationTime)
            {
                RevocationTime.Clear();
            }
            ClaimsToken = null;
            AuthorizationData = null;
        }

        public void UpdateTokenId(string tokenId, int timeLeft)
        {
            Log.Debug($"[UpdateTokenId: tokenId '{tokenId}']");
            // Zero seconds left means expired; any other value, negative included, means expiring.
            var state = timeLeft == 0 ? TokenValidity.Expired : TokenValidity.Expiring;

            // Both checks dereference the current tokens, so this must be called only while a
            // claims token and authorization data are set; a claims token match sets both
            // validities.
            if (CheckIfTokenIdMatchClaimsToken(tokenId))
            {
                StoreRevocationTime(tokenId, timeLeft);
                ClaimsTokenValidity = state;
                EntitlementTokensValidity = state;
            }
            else if (CheckIfTokenIdMatchEntitlementToken(tokenId))
            {
                EntitlementTokensValidity = state;
            }
            else
            {
                Log.Warn($"[Supply: Got tokenid that didn't match ClaimsToken or EntitlementToken '{tokenId}']");
            }

        }

        public EntitlementToken GetEntitlementToken(string site)
        {
            // Returns null when no token names the site, and the first match wins if names repeat.
            return AuthorizationData.Tokens.Find((EntitlementToken token) =>
            {
                return (token.SiteInfo.Name == site);
            });
        }

        private void StoreRevocationTime(string tokenId, int time)
        {
            lock (RevocationTime)
            {
                // The first recorded time for an id is kept, so repeated notices do not move the
                // deadline; for example, time 30 stores now plus 30 seconds.
                if (!RevocationTime.ContainsKey(tokenId))
                {
                    DateTime dt = DateTime.Now + TimeSpan.FromSeconds(time);
                    RevocationTime.Add(tokenId, dt);
                }
            }
        }

        public int GetRevocationTime(string tokenId)
        {
            DateTime dateTime;
            lock (RevocationTime)
            {
                if (!RevocationTime.TryGetValue(tokenId, out dateTime))
                {
                    return 0;
                }

                // Each stored time is handed out once, so a second call for the same id returns 0.
                RevocationTime.Remove(tokenId);
            }
            // The result can be negative once the deadline has passed, and the cast truncates
            // toward zero.
            return (int)(dateTime - DateTime.Now).TotalSeconds;
        }

        private bool CheckIfTokenIdMatchClaimsToken(string tokenId)
        {
            Log.Debug($"[CheckIfTokenIdMatchClaimsToken: incoming tokenId '{tokenId}', current claimsTokenId {ClaimsToken.Info.TokenId}]");
            if (ClaimsToken.Info.TokenId == tokenId)
            {
                return true;
            }

            return false;
        }

        private bool CheckIfTokenIdMatchEntitlementToken(string tokenId)
        {
            foreach (var token in AuthorizationData.Tokens)
            {
                Log.Debug($"[CheckIfTokenIdMatchEntitlementToken: incoming tokenId '{tokenId}', current entitlementTokenId {token.EntitlementInfo.TokenId}]");
                if (token.EntitlementInfo.TokenId == tokenId)
                {
                    return true;
                }
            }

            return false;
        }

        private void NotifyOnClaimsTokenUpdated(ClaimsToken claimsToken)
        {
            OnClaimsTokenUpdated?.Invoke(claimsToken);
        }

        private void NotifyOnEntitlementTokensUpdated(AuthorizationData authorizationData)
        {
            OnEntitlementTokensUpdated?.Invoke(authorizationData);
        }
    }
}
