/*
 * Base request body that names a user action by its string id, member name id; the respond
 * contracts derive from it.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class UserActionContract
    {
        [DataMember(Name = "id")]
        public string Id;
    }
}
