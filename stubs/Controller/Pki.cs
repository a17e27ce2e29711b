// Stand-in for the controller server and gateway: its CA, certificates, signed tokens and one-time passwords.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public class Pki
    {
        public readonly RSA CaKey = RSA.Create(2048);
        public readonly X509Certificate2 Ca;
        public readonly X509Certificate2 NextCa;
        private readonly RSA _tokenKey = RSA.Create(2048);
        private readonly byte[] _hmacKey = RandomNumberGenerator.GetBytes(32);

        public Pki(bool nextCa)
        {
            Ca = MakeCa("Stand-in Controller CA", CaKey);
            if (nextCa)
            {
                NextCa = MakeCa("Stand-in Controller Next CA", RSA.Create(2048));
            }
        }

        private static X509Certificate2 MakeCa(string name, RSA key)
        {
            var req = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        }

        /// <summary>Issues a certificate from the CA for the given public key.</summary>
        public X509Certificate2 Issue(string subject, PublicKey key, bool server, string dnsName, int days)
        {
            var req = new CertificateRequest(new X500DistinguishedName(subject), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection
            {
                new Oid(server ? "1.3.6.1.5.5.7.3.1" : "1.3.6.1.5.5.7.3.2")
            }, false));
            req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Ca, true, false));
            if (dnsName != null)
            {
                var san = new SubjectAlternativeNameBuilder();
                if (IPAddress.TryParse(dnsName, out var ip))
                {
                    san.AddIpAddress(ip);
                }
                else
                {
                    san.AddDnsName(dnsName);
                }
                san.AddIpAddress(IPAddress.Loopback);
                req.CertificateExtensions.Add(san.Build());
            }
            var notAfter = DateTimeOffset.UtcNow.AddDays(days);
            if (notAfter > Ca.NotAfter)
            {
                notAfter = Ca.NotAfter;
            }
            return req.Create(Ca.SubjectName, X509SignatureGenerator.CreateForRSA(CaKey, RSASignaturePadding.Pkcs1),
                DateTimeOffset.UtcNow.AddMinutes(-5), notAfter, RandomNumberGenerator.GetBytes(16));
        }

        /// <summary>A TLS server certificate with its private key, loaded so that SslStream can use it.</summary>
        public X509Certificate2 ServerCertificate(string hostName)
        {
            using (var key = RSA.Create(2048))
            {
                var cert = Issue("CN=" + hostName, new PublicKey(key), true, hostName, 365).CopyWithPrivateKey(key);
                return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
            }
        }

        /// <summary>True when the certificate chains to this CA (or the next CA).</summary>
        public bool Trusts(X509Certificate2 certificate)
        {
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.CustomTrustStore.Add(Ca);
                if (NextCa != null)
                {
                    chain.ChainPolicy.CustomTrustStore.Add(NextCa);
                }
                return chain.Build(certificate);
            }
        }

        /// <summary>Reads a public key sent as PEM ("PUBLIC KEY" or "RSA PUBLIC KEY"), base64 of PEM, or base64 DER.</summary>
        public static PublicKey ReadPublicKey(string text)
        {
            text = text.Trim();
            if (!text.Contains("-----BEGIN"))
            {
                var bytes = Convert.FromBase64String(text);
                var decoded = Encoding.UTF8.GetString(bytes);
                if (!decoded.Contains("-----BEGIN"))
                {
                    return PublicKey.CreateFromSubjectPublicKeyInfo(bytes, out _);
                }
                text = decoded;
            }
            using (var rsa = RSA.Create())
            {
                rsa.ImportFromPem(text);
                return new PublicKey(rsa);
            }
        }

        // Tokens: H.P.S, standard padded base64; P is zlib when the header says "zip":"DEF"; S is RSA-SHA256 over "H.P".

        public string MakeToken(JObject payload, bool zip)
        {
            var header = new JObject { ["alg"] = "RS256", ["typ"] = "JWT" };
            if (zip)
            {
                header["zip"] = "DEF";
            }
            var body = Encoding.UTF8.GetBytes(payload.ToString(Formatting.None));
            var h = Convert.ToBase64String(Encoding.UTF8.GetBytes(header.ToString(Formatting.None)));
            // JWT (RFC 7515) encodes each part as base64url without padding, while these parts use
            // '+', '/' and '=', and ReadToken's FromBase64String expects that padded alphabet
            // back, so base64url tokens fail there.
            var p = Convert.ToBase64String(zip ? Zlib(body) : body);
            var s = _tokenKey.SignData(Encoding.ASCII.GetBytes(h + "." + p), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return h + "." + p + "." + Convert.ToBase64String(s);
        }

        /// <summary>The payload of a token this controller signed, or null (with the reason) for any other text.</summary>
        public JObject ReadToken(string token, out string error)
        {
            error = null;
            try
            {
                var parts = (token ?? "").Split('.');
                if (parts.Length != 3)
                {
                    error = "not a three-part token";
                    return null;
                }
                if (!_tokenKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Convert.FromBase64String(parts[2]),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    error = "signature not made by this controller";
                    return null;
                }
                var header = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])));
                var body = Convert.FromBase64String(parts[1]);
                if ((string)header["zip"] == "DEF")
                {
                    body = Unzlib(body);
                }
                return JObject.Parse(Encoding.UTF8.GetString(body));
            }
            catch (Exception e) when (e is FormatException || e is JsonException || e is InvalidDataException)
            {
                error = "malformed token: " + e.Message;
                return null;
            }
        }

        public static bool Expired(JObject payload)
        {
            return DateTime.Parse((string)payload["expires"], null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime() < DateTime.UtcNow;
        }

        public static byte[] Zlib(byte[] data)
        {
            var ms = new MemoryStream();
            using (var z = new ZLibStream(ms, CompressionLevel.Optimal))
            {
                z.Write(data, 0, data.Length);
            }
            return ms.ToArray();
        }

        public static byte[] Unzlib(byte[] data)
        {
            var ms = new MemoryStream();
            using (var z = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
            {
                z.CopyTo(ms);
            }
            return ms.ToArray();
        }

        // Opaque values this controller hands out and later checks (on-boarding cookies, SAML responses).

        public string Mac(string text)
        {
            return Convert.ToBase64String(HMACSHA256.HashData(_hmacKey, Encoding.UTF8.GetBytes(text)));
        }

        public bool CheckMac(string text, string mac)
        {
            return mac != null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Mac(text)), Encoding.ASCII.GetBytes(mac));
        }

        // TOTP (RFC 6238: HMAC-SHA1, 30 s, 6 digits), one step of clock drift either way.

        public static bool CheckTotp(string base32Secret, string code)
        {
            if (string.IsNullOrEmpty(base32Secret) || string.IsNullOrEmpty(code))
            {
                return false;
            }
            var key = Base32(base32Secret);
            var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            for (var i = -1; i <= 1; i++)
            {
                if (Totp(key, step + i) == code.Trim())
                {
                    return true;
                }
            }
            return false;
        }

        public static string Totp(byte[] key, long counter)
        {
            var msg = BitConverter.GetBytes(counter);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(msg);
            }
            var h = HMACSHA1.HashData(key, msg);
            var o = h[h.Length - 1] & 0xf;
            var bin = ((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
            return (bin % 1000000).ToString("D6");
        }

        public static byte[] Base32(string text)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            var output = new MemoryStream();
            int buffer = 0, bits = 0;
            foreach (var c in text.ToUpperInvariant().TrimEnd('='))
            {
                var v = alphabet.IndexOf(c);
                // Characters outside the alphabet, spaces included, are skipped rather than
                // rejected as RFC 4648 asks, so a mistyped secret decodes to a different key
                // instead of failing.
                if (v < 0)
                {
                    continue;
                }
                buffer = (buffer << 5) | v;
                bits += 5;
                if (bits >= 8)
                {
                    output.WriteByte((byte)(buffer >> (bits - 8)));
                    bits -= 8;
                }
            }
            return output.ToArray();
        }

        public static string NewBase32Secret()
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            var sb = new StringBuilder();
            foreach (var b in RandomNumberGenerator.GetBytes(32))
            {
                sb.Append(alphabet[b % 32]);
            }
            return sb.ToString();
        }

        public static string Sha256Hex(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}
