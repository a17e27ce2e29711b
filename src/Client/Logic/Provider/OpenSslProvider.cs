/*
 * Supplies RSA key generation and PKCS#12 creation through the OpenSslWrapper shim calls:
 * GenerateKeyPair makes a 4096-bit pair, and CreateCertificate bundles a signed client certificate
 * with that pair's private key.
 */
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Types.RsaKey;
using Shared.Openssl;
using System;

namespace Shared.Client.Logic.Provider
{
    internal class OpenSslProvider : ISslProvider
    {
        public RsaKeyPair GenerateKeyPair()
        {
            var keys = OpenSslWrapper.shim_rsa_keygen(4096).Split(',');
            // The shim gives the private key, a comma, then the public key.
            return new RsaKeyPair(keys[1], keys[0]);
        }

        public string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate)
        {
            return OpenSslWrapper.shim_pkcs12_create(signedClientCertificate, rsaKeyPair.PrivateKey);
        }
    }
}
