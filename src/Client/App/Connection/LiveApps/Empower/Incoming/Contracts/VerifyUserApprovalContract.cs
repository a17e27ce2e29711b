using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    public class VerifyUserApprovalContract
    {
        /// <summary>
        /// Declared inside VerifyUserApprovalContract, so it is a different type from the top-level
        /// VerifyCertificateContract.
        /// </summary>
        [DataContract]
        public class VerifyCertificateContract
        {
        }
    }
}
