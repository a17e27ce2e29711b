using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    /// <summary>
    /// Approval step with no fields beyond the login base.
    /// </summary>
    [DataContract]
    public class LiveUserApprovalContract : LiveLoginContract {
        public override string Type {
            get { return "user_approval"; }
        }
    }
}
