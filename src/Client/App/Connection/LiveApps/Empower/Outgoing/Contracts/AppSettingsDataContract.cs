/*
 * Serializable app settings for the set-model message. ClientType is filled from a ToString value
 * and RingfenceEnabled from whether any ringfence rules exist.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    [DataContract()]
    public class AppSettingsDataContract
    {
        [DataMember(Name = "autoStart")]
        public bool AutoStart;

        [DataMember(Name = "clientType")]
        public string ClientType;

        [DataMember(Name = "ringfenceEnabled")]
        public bool RingfenceEnabled;
    }
}
