/*
 * Username and password sign-in step, tagged "credentials", with the entered values, the
 * remember-me choice, a credentials error message and whether credential storage is available.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    public class LiveCredentialProviderContract : LiveLoginContract {
        [DataMember(Name = "credentialsErrorMessage")]
        public string CredentialsErrorMessage;

        [DataMember(Name = "username")]
        public string Username;

        /// <summary>
        /// A plain string field; the inherited ToString prints only Id, ErrorMessage and Type, so
        /// the password is left out.
        /// </summary>
        [DataMember(Name = "password")]
        public string Password;

        [DataMember(Name = "rememberMe")]
        public bool RememberMe;

        [DataMember(Name = "credentialStorageAvailable")]
        public bool CredentialStorageAvailable;

        public override string Type {
            get { return "credentials"; }
        }
    }
}
