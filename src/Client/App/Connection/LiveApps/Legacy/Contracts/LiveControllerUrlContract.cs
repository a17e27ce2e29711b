/*
 * Controller URL sign-in step, tagged "controllerUrl". On top of the shared login fields it adds
 * an error message specific to the URL and three flags for key, clearing and saved-URL state.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    public class LiveControllerUrlContract : LiveLoginContract {
        [DataMember(Name = "controllerUrlErrorMessage")]
        public string ControllerUrlErrorMessage;

        [DataMember(Name = "spaKeyInMemory")]
        public bool SpaKeyInMemory;

        [DataMember(Name = "clearControllerUrl")]
        public bool ClearControllerUrl;

        [DataMember(Name = "savedUrl")]
        public bool SavedUrl;

        public override string Type {
            get { return "controllerUrl"; }
        }
    }
}
