using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// App shortcut attached to an entitlement.
    /// </summary>
    public class AppShortcutContract
    {
        [JsonProperty("colorCode")]
        public int ColorCode { get; set; }
    }
}
