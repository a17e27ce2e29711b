/*
 * Certificate detail kinds: subject, signature, and SHA-1, SHA-256 and SHA-512 fingerprints.
 */
namespace Shared.Client.Logic.Components.Login.Handler
{
    public enum CertificateInfoType
    {
        Subject,
        Signature,
        FingerprintSha1,
        FingerprintSha256,
        FingerprintSha512
    }
}
