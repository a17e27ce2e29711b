/*
 * Remedy action tagged "messageOfTheDay" that holds only a message; the base constructor stores it
 * and marks the action as a remedy.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public class LiveMotdActionContract : LiveRemedyActionContract {
        public override string Type {
            get { return "messageOfTheDay"; }
        }

        public LiveMotdActionContract(string message) : base(message) {
        }
    }
}
