/*
 * This is one entitlement as JSON: a display name, condition strings, its list of actions and an
 * optional app shortcut. Keys left out of the body deserialize to null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// One entitlement inside an entitlement token.
    /// </summary>
    public class EntitlementContract
    {
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("conditions")]
        public List<string> Conditions { get; set; }

        [JsonProperty("actions")]
        public List<EntitlementActionContract> Actions { get; set; }

        [JsonProperty("appShortcut")]
        public AppShortcutContract AppShortcut { get; set; }
    }
}
