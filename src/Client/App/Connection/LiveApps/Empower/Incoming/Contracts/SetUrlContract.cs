/*
 * Request body holding a single string member named url.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class SetUrlContract
    {
        [DataMember(Name = "url")]
        public string Url;
    }
}
