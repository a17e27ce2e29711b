/*
 * User-action response that adds a code string, serialized under the member name pin.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class RespondMfaContract : UserActionContract
    {
        [DataMember(Name = "pin")]
        public string Pin;
    }
}
