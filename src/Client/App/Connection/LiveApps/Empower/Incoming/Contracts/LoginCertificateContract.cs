/*
 * Login contract subtype that adds one thumbprint string, mapped from the "thumbprint" member, to
 * the empty LoginContract base.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class LoginCertificateContract : LoginContract
    {
        [DataMember(Name = "thumbprint")]
        public string Thumbprint;
    }
}
