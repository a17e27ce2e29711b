namespace Shared.Client.Logic.Components.Controller
{
    using Shared.Client.Tokens;

    /// <summary>
    /// Gets a VPN certificate signed for the user's RSA public key.
    /// </summary>
    public interface IVpnCertificateFetcher
    {
        string SignVpnCertificate(ClaimsToken token, string rsaPublicKey);
    }
}
