/*
 * Remedy action tagged "passwordExpiration" carrying a message and an expiration timestamp. The
 * timestamp is kept as a string, so any parsing is left to the reader.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public class LivePasswordExpirationActionContract : LiveRemedyActionContract {
        public override string Type {
            get { return "passwordExpiration"; }
        }

        [DataMember(Name = "expirationTimestamp")]
        public string ExpirationTimestamp { get; set; }

        public LivePasswordExpirationActionContract(string message, string expirationTimestamp) : base(message) {
            ExpirationTimestamp = expirationTimestamp;
        }
    }
}
