/*
 * Serializable data contract carrying SPA settings, a CA fingerprint string, an identity provider
 * name and a profile name, each mapped to the serialized name in its DataMember attribute.
 */
using Shared.Client.Spa;
using Shared.Client.Types.RsaKey;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Provider.Contracts
{
    [DataContract]
    public class UrlConfigContract
    {

        [DataMember(Name = "spa")]
        public SpaConfig Spa { get; set; }

        [DataMember(Name = "caFingerprint")]
        public string CaFingerprint { get; set; }

        [DataMember(Name = "identityProviderName")]
        public string IdentityProviderName { get; set; }

        [DataMember(Name = "profileName")]
        public string ProfileName { get; set; }

    }
}
