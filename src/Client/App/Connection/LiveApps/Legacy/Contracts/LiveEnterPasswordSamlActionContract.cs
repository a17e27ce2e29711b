/*
 * Remedy action tagged "enterPasswordSaml" that adds a name. The constructor takes the name before
 * the message and sets ShowSuccessfulCheck, which defaults to false.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public class LiveEnterPasswordSamlActionContract : LiveRemedyActionContract {
        [DataMember(Name = "name")]
        public string Name;

        public override string Type {
            get { return "enterPasswordSaml"; }
        }

        public LiveEnterPasswordSamlActionContract(string name, string message, bool showSuccessfulCheck = false) : base(message) {
            Name = name;
            ShowSuccessfulCheck = showSuccessfulCheck;
        }
    }
}
