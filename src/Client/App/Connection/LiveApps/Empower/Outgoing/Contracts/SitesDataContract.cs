/*
 * Serializable site entry with full and short names and a connected flag, all written even at
 * their default values.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    [DataContract()]
    public class SitesDataContract
    {
        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "shortName")]
        public string ShortName;

        [DataMember(Name = "connected")]
        public bool Connected;
    }
}
