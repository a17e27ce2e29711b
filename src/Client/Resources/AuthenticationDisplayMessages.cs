/*
 * Supplies the message shown when authentication fails: the base class returns the credentials
 * message, and the certificate and SAML subclasses override the property to return their own.
 */
namespace Shared.Client.Resources
{
    public class AuthenticationDisplayMessages
    {
        public virtual string AuthenticationFailed
        {
            get { return DisplayMessages.CredentialsFailed; }
        }
    }

    public class CertificateAuthenticationDisplayMessages : AuthenticationDisplayMessages
    {
        public override string AuthenticationFailed
        {
            get { return DisplayMessages.CertificateFailed; }
        }
    }

    public class SamlAuthenticationDisplayMessages : AuthenticationDisplayMessages
    {
        public override string AuthenticationFailed
        {
            get { return DisplayMessages.SamlFailed; }
        }
    }
}
