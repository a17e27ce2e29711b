/*
 * Request body holding a single boolean flag, read from the member autoStart.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class SetAutoStartContract
    {
        [DataMember(Name = "autoStart")]
        public bool AutoStart;
    }
}
