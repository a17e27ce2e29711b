/*
 * Request body holding one string, the requested display name, under name.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class SetDisplayNameContract
    {
        [DataMember(Name = "name")]
        public string Name;
    }
}
