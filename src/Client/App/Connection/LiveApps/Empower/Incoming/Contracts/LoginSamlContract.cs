using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// Carries no fields of its own, so any data it holds comes only from the members declared on
    /// LoginContract.
    /// </summary>
    [DataContract]
    public class LoginSamlContract : LoginContract
    {
    }
}
