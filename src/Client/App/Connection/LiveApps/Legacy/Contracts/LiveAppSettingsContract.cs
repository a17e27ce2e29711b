/*
 * Two boolean settings, autoStart and limitedUi, with a ToString that formats both.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public class LiveAppSettingsContract {
        [DataMember(Name = "autoStart")]
        public bool AutoStart;

        [DataMember(Name = "limitedUi")]
        public bool LimitedUi;

        /// <summary>
        /// Bools format with a capital letter, e.g. "AutoStart: True, LimitedUi: False".
        /// </summary>
        public override string ToString() {
            return string.Format("AutoStart: {0}, LimitedUi: {1}", AutoStart, LimitedUi);
        }
    }
}
