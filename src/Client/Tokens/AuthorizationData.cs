using System.Collections.Generic;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Everything the authorization answer granted: one entitlement token per site and the
    /// device-wide settings.
    /// </summary>
    public class AuthorizationData
    {
        public AuthorizationData(List<EntitlementToken> tokens, List<LiveEntitlementsInfo> uiInfos,
            List<RingfenceRuleContract> ringfenceRules, bool tamperProofing, string clientUpdateUrl, string messageOfTheDay)
        {
            Tokens = tokens;
            UiInfos = uiInfos;
            RingfenceRules = ringfenceRules;
            TamperProofing = tamperProofing;
            ClientUpdateUrl = clientUpdateUrl;
            MessageOfTheDay = messageOfTheDay;
        }

        public List<EntitlementToken> Tokens { get; }

        /// <summary>
        /// Entitlements as shown in the UI, in the order of Tokens.
        /// </summary>
        public List<LiveEntitlementsInfo> UiInfos { get; }

        public List<RingfenceRuleContract> RingfenceRules { get; }

        public bool TamperProofing { get; }

        public string ClientUpdateUrl { get; }

        public string MessageOfTheDay { get; }
    }
}
