/*
 * Serializable login view state with nested certificate login and certificate records. Every
 * member sets EmitDefaultValue = false, so false flags and null strings or objects are left out of
 * the JSON. A receiver therefore has to read a missing key as its default.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    [DataContract()]
    public class LoginViewContract
    {
        [DataMember(Name = "rememberMe", EmitDefaultValue = false)]
        public bool RememberMe;

        [DataMember(Name = "type", EmitDefaultValue = false)]
        public string Type;

        [DataMember(Name = "certificateLogin", EmitDefaultValue = false)]
        public CertificateLoginContract CertificateLogin;

        [DataMember(Name = "externalProcessing", EmitDefaultValue = false)]
        public bool ExternalProcessing;

        [DataMember(Name = "externalErrorMessage", EmitDefaultValue = false)]
        public string ExternalErrorMessage;

        [DataMember(Name = "logoutMessage", EmitDefaultValue = false)]
        public string LogoutMessage;
    }

    /// <summary>
    /// Pairs the list of certificates with one selected thumbprint. An empty list is still written,
    /// since only null counts as the default for a list.
    /// </summary>
    [DataContract()]
    public class CertificateLoginContract
    {
        [DataMember(Name = "certificates", EmitDefaultValue = false)]
        public List<CertificateContract> Certificates;

        [DataMember(Name = "selectedCertificateThumbprint", EmitDefaultValue = false)]
        public string SelectedCertificateThumbprint;
    }

    /// <summary>
    /// One selectable certificate, given as a thumbprint and a display name.
    /// </summary>
    [DataContract()]
    public class CertificateContract
    {
        [DataMember(Name = "thumbprint", EmitDefaultValue = false)]
        public string Thumbprint;

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name;
    }
}
