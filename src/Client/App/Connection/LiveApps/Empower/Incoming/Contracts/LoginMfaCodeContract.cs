/*
 * Data contract holding a single pin string, mapped from the "pin" member.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class LoginMfaCodeContract
    {
        [DataMember(Name = "pin")]
        public string Pin;
    }
}
