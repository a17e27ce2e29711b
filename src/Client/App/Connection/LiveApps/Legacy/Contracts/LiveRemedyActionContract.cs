/*
 * Abstract base for remedy actions: its constructor stores the message and sets IsRemedyAction,
 * and subclasses add their own fields and type tag. The changed, processing, showSuccessfulCheck
 * and show flags start false.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public abstract class LiveRemedyActionContract : LiveActionContract {
        /// <summary>
        /// Every subclass passes through here, so IsRemedyAction is true unless a subclass
        /// constructor resets it afterwards, as the renew contracts do.
        /// </summary>
        protected LiveRemedyActionContract(string message) {
            Message = message;
            IsRemedyAction = true;
        }

        [DataMember(Name = "message")]
        public string Message;

        [DataMember(Name = "changed")]
        public bool Changed;

        [DataMember(Name = "processing")]
        public bool Processing;

        [DataMember(Name = "showSuccessfulCheck")]
        public bool ShowSuccessfulCheck;

        [DataMember(Name = "show")]
        public bool Show;

        public override string ToString() {
            return "Message: " + Message;
        }
    }
}
