/*
 * Serializable record of one app shortcut under camel-case JSON names. No member sets
 * EmitDefaultValue, so false, zero and null values are still written.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    [DataContract()]
    public class AppShortcutDataContract
    {
        [DataMember(Name = "id")]
        public string Id;

        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "colorCode")]
        public int ColorCode;

        [DataMember(Name = "isAvailable")]
        public bool IsAvailable;
    }
}
