/*
 * Request body holding one string, the chosen provider's name, under name.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class SetIdentityProviderContract
    {
        [DataMember(Name = "name")]
        public string Name;
    }
}
