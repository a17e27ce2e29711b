/*
 * Defines an empty LoginContract base and a credentials subtype whose username, password and
 * rememberMe members map by those exact names. The shared base lets other login payloads, such as
 * the certificate contract, be handled as one type.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class LoginContract
    {
        
    }
    
    [DataContract]
    public class LoginCredentialsContract : LoginContract
    {
        [DataMember(Name = "username")]
        public string Username;
        [DataMember(Name = "password")]
        public string Password;
        [DataMember(Name = "rememberMe")]
        public bool RememberMe;
    }
}
