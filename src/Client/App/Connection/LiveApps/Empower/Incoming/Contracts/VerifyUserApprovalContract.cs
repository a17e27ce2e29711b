/*
 * Outer class without a DataContract attribute; only its nested class, an empty
 * VerifyCertificateContract, carries that attribute.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    public class VerifyUserApprovalContract
    {
        [DataContract]
        public class VerifyCertificateContract
        {
        }
    }
}
