/*
 * Remedy action tagged "display_message" that carries only a message; the base constructor stores
 * it and sets IsRemedyAction.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public class LiveDisplayMessageActionContract : LiveRemedyActionContract {
        public override string Type {
            get { return "display_message"; }
        }

        public LiveDisplayMessageActionContract(string message) : base(message) {
        }
    }
}
