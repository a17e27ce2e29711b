/*
 * User-action response that adds a free-text reason string, serialized under the member name
 * reason.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class RespondReasonContract : UserActionContract
    {
        [DataMember(Name = "reason")]
        public string Reason;
    }
}
