using Shared.Client.Spa;
using Shared.Client.Types.RsaKey;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Provider.Contracts
{
    /// <summary>
    /// Member names in the serialized form are the camelCase names given in the DataMember
    /// attributes.
    /// </summary>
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
