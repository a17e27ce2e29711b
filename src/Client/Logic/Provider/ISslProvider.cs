/*
 * Generates an RSA key pair and builds a certificate string from it plus a signed client
 * certificate.
 */
namespace Shared.Client.Logic.Provider
{
    using Shared.Client.Types.RsaKey;

    public interface ISslProvider
    {
        RsaKeyPair GenerateKeyPair();

        string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate);
    }
}
