using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    /// <summary>
    /// Remedy action that only shows Message.
    /// </summary>
    [DataContract]
    public class LiveDisplayMesssageActionContract : LiveRemedyActionContract {
        public override string Type {
            get { return "display_message"; }
        }

        public LiveDisplayMesssageActionContract(string message) : base(message) {
        }
    }
}
