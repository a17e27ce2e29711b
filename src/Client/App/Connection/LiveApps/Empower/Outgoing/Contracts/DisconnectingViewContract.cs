/*
 * Serializable contract with no members, so it carries no data.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    [DataContract()]
    public class DisconnectingViewContract
    {
    }
}
