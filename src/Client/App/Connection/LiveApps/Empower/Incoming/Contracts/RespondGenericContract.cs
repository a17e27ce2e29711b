/*
 * Response to a user action that carries only the inherited id member.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class RespondGenericContract : UserActionContract
    {
    }
}
