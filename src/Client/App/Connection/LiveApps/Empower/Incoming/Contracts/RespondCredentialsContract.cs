/*
 * User-action response that adds a password string, read from the member password, to the
 * inherited id.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class RespondCredentialsContract : UserActionContract
    {
        [DataMember(Name = "password")]
        public string Password;
    }
}
