using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// SAML login request; it carries no fields.
    /// </summary>
    [DataContract]
    public class LoginSamlContract : LoginContract
    {
    }
}
