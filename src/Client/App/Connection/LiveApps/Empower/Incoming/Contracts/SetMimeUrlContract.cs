/*
 * Request body with two strings, url and displayName, which SetMimeUrlContractLogic passes
 * unchanged to TryMimeLogin.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class SetMimeUrlContract
    {
        [DataMember(Name = "url")]
        public string Url;

        [DataMember(Name = "displayName")]
        public string DisplayName;
    }
}
