/*
 * Abstract base for the live action contracts: it holds an id, an error message, an error flag and
 * a remedy flag, and each subclass supplies its own fixed type tag by overriding Type.
 */
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public abstract class LiveActionContract {
        [DataMember(Name = "id")]
        public string Id;

        [DataMember(Name = "errorMessage")]
        public string ErrorMessage;

        [DataMember(Name = "hasError")]
        public bool HasError;

        [DataMember(Name = "isRemedyAction")]
        public bool IsRemedyAction;

        /// <summary>
        /// Sent under "type", so the concrete subclass's override decides which tag the other side
        /// sees.
        /// </summary>
        [DataMember(Name = "type")]
        public abstract string Type { get; }

        /// <summary>
        /// Leaves out HasError and IsRemedyAction.
        /// </summary>
        public override string ToString() {
            return "Id: " + Id + ", ErrorMessage: " + ErrorMessage + ", Type: " + Type;
        }
    }
}
