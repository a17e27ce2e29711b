/*
 * Aggregates the whole UI state into one serializable object: tasks, services, status, user,
 * controller and provider, tunnel settings, entitlements, ringfence rules, versions and app
 * settings. Collections and most nested contracts start as empty instances and Status starts as
 * "disconnected", so a fresh object has no null lists. The properties with internal setters stay
 * null or false until code in the same assembly assigns them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public class LiveUiContract {
        [DataMember(Name = "tasks")]
        public List<object> Tasks = new List<object>();

        [DataMember(Name = "status")]
        public string Status = "disconnected";

        [DataMember(Name = "statusMessage")]
        public string StatusMessage = "";

        [DataMember(Name = "user")]
        public LiveUserContract User = new LiveUserContract();

        [DataMember(Name = "controllerUrl")]
        public string ControllerUrl { get; internal set; }

        [DataMember(Name = "identityProviderName")]
        public string IdentityProviderName { get; internal set; }

        [DataMember(Name = "services")]
        public List<object> Services = new List<object>();

        /// <summary>
        /// The property name differs from its wire key, "tunSettings".
        /// </summary>
        [DataMember(Name = "tunSettings")]
        public LiveTunServiceContract LiveTunServiceContract { get; internal set; }

        [DataMember(Name = "entitlements")]
        public List<LiveEntitlementsInfo> Entitlements = new List<LiveEntitlementsInfo>();

        [DataMember(Name = "ringfenceRules")]
        public List<RingfenceRuleContract> RingfenceRules = new List<RingfenceRuleContract>();

        [DataMember(Name = "versions")]
        public LiveProductVersionsContract Versions = new LiveProductVersionsContract();

        [DataMember(Name = "hasPendingVersionUpdate")]
        public bool HasPendingVersionUpdate { get; internal set; }

        [DataMember(Name = "settings")]
        public LiveAppSettingsContract Settings = new LiveAppSettingsContract();

        public override string ToString() {
            // Leaves out ControllerUrl, IdentityProviderName, StatusMessage, the tunnel settings,
            // the ringfence rules and the pending-update flag.
            return string.Format("Tasks: {0}, Status: {1}, User: {2}, Services: {3}, Entitlements: {4}, Versions: {5}, Settings: {6}",
                Tasks.ToArrayString(), Status, User, Services.ToArrayString(), Entitlements.ToArrayString(), Versions, Settings);
        }
    }
}
