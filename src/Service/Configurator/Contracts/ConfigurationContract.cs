/*
 * Request body for a configuration call. Each property is mapped by DataMember to its wire key,
 * and ConfigureParser reads the values through ConfiguratorParams. Note the key names: the
 * authentication certificate path travels under "authenticationCertificateName".
 */
using System.Runtime.Serialization;
using Shared.Debug;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class ConfigurationContract
    {
        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "controllerurl")]
        public string ControllerUrl { get; set; }

        [DataMember(Name = "identityProvider")]
        public string IdentityProvider { get; set; }

        [DataMember(Name = "trustedCertificatePath")]
        public string TrustedCertificatePath { get; set; }

        [DataMember(Name = "authenticationCertificateName")]
        public string AuthenticationCertificatePath { get; set; }

        [DataMember(Name = "authenticationCertificatePassword")]
        public string AuthenticationCertificatePassword { get; set; }
    }
}
