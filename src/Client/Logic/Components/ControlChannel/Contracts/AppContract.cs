/*
 * Data contracts that map the JSON field names of an app listing onto C# properties. AppsContract
 * holds apps under string keys. Each AppContract carries a display name, a status, app data and a
 * list of remedies, and each remedy's params hold a message, a provider id, a claim suffix and an
 * action identifier.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts {
    [DataContract]
    public class AppContract
    {
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "appData")]
        public AppDataContract AppData { get; set; }

        [DataMember(Name = "remedies")]
        public List<AppRemedyContract> Remedies { get; set; }
    }

    [DataContract]
    public class AppDataContract
    {
        [DataMember(Name = "url")]
        public string Url { get; set; }

        /// <summary>
        /// Serialized as a JSON integer, not a string.
        /// </summary>
        [DataMember(Name = "colorCode")]
        public int ColorCode { get; set; }
    }

    [DataContract]
    public class AppRemedyContract
    {
        [DataMember(Name = "method")]
        public string Method { get; set; }

        [DataMember(Name = "params")]
        public AppRemedyParamsContract Params { get; set; }

        [DataMember(Name = "active")]
        public bool Active { get; set; }
    }

    [DataContract]
    public class AppRemedyParamsContract
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "providerId")]
        public string ProviderId { get; set; }

        /// <summary>
        /// The wire name is "claimSuffix" while the property is ClaimsSuffix; the DataMember Name
        /// fixes the JSON name, so renaming the property does not change it.
        /// </summary>
        [DataMember(Name = "claimSuffix")]
        public string ClaimsSuffix { get; set; }

        [DataMember(Name = "actionIdentifier")]
        public string ActionIdentifier { get; set; }
    }

    [DataContract]
    public class AppsContract
    {
        /// <summary>
        /// Every app entry is reached through its string key in the "apps" member.
        /// </summary>
        [DataMember(Name = "apps")]
        public Dictionary<string, AppContract> Apps { get; set; }
    }
}
