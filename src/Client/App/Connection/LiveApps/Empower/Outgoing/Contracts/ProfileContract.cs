/*
 * Serializable profile state filled by CreateProfileContract. IsCreated is always written. The
 * other members set EmitDefaultValue = false and drop out when null or false, so an unverified
 * step shows up as a missing key rather than as false.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    [DataContract()]
    public class ProfileContract
    {
        [DataMember(Name = "isCreated")]
        public bool IsCreated;

        [DataMember(Name = "displayName", EmitDefaultValue = false)]
        public string DisplayName;

        [DataMember(Name = "server", EmitDefaultValue = false)]
        public string Server;

        [DataMember(Name = "certificate", EmitDefaultValue = false)]
        public TrustCertificateContract Certificate;

        [DataMember(Name = "idp", EmitDefaultValue = false)]
        public IdentityProviderContract IdentityProvider;

        [DataMember(Name = "serverVerified", EmitDefaultValue = false)]
        public bool ServerVerified;

        [DataMember(Name = "certificateVerified", EmitDefaultValue = false)]
        public bool CertificateVerified;

        [DataMember(Name = "idpVerified", EmitDefaultValue = false)]
        public bool IdpVerified;
    }
}
