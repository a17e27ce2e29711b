/*
 * Empty data contract, so a request of this type carries no members.
 */
using System.Runtime.Serialization;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class VerifyCertificateContract
    {
    }
}
