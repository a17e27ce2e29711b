/*
 * Contract that signs data with a secure certificate, reporting through an out flag whether a PIN
 * is needed, and returns its DER bytes.
 */
namespace Shared.Client.Tokens
{
    public enum ConnectionHandshake
    {
        Tls,
        Dtls
    }

    public interface ISignableSecureCertificate
    {
        byte[] SignSecureCertificateData(
            SecureCertificate certificate, byte[] data, out bool requiresPin);

        byte[] FetchSecureCertificateDer(SecureCertificate certificate);
    }
}
