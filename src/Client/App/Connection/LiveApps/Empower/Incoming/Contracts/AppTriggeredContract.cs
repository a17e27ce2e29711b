/*
 * Data contract for an incoming message whose single member, mapped from "id", holds an identifier
 * string.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class AppTriggeredContract
    {
        [DataMember(Name = "id")]
        public string Id;
    }
}
