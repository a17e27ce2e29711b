/*
 * SAML sign-in step tagged "saml" that adds one flag telling whether a login is in progress.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    public class LiveSamlProviderContract : LiveLoginContract {
        [DataMember(Name = "loginInProgress")]
        public bool LoginInProgress;

        public override string Type {
            get { return "saml"; }
        }
    }
}
