// Stand-in for the controller server and gateway: the controller's REST routes.
// Every answer is computed from the request and the JSON file; wire names follow the client's contracts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    /// <summary>
    /// Answers controller REST requests over ASP.NET Core. Handle serves the SAML sign-in page and
    /// the installer download directly; for other requests it checks the Accept API version, parses
    /// a JSON body and dispatches on method plus path. Every refusal is thrown as a Reply and
    /// becomes its status and JSON message. Sign-in checks credentials, a MAC-signed SAML response
    /// or a certificate-signed time, then a configured second factor, and tokens come from Pki.
    /// Pending RADIUS states, FIDO2 challenges and keys, handed-out TOTP secrets and licensed users
    /// live only in memory. SamlIdpUrl must be set before SAML providers or the installer URL are
    /// served.
    /// </summary>
    public class ControllerService
    {
        private readonly Config _cfg;
        private readonly Pki _pki;
        private readonly ConcurrentDictionary<string, string> _radiusStates = new ConcurrentDictionary<string, string>();   // state -> user
        private readonly ConcurrentDictionary<string, string> _fido2Challenges = new ConcurrentDictionary<string, string>(); // challenge -> user
        private readonly ConcurrentDictionary<string, string> _fido2Keys = new ConcurrentDictionary<string, string>();       // user -> public key
        private readonly ConcurrentDictionary<string, string> _secrets = new ConcurrentDictionary<string, string>();         // user -> TOTP secret handed out
        private readonly ConcurrentDictionary<string, bool> _licensed = new ConcurrentDictionary<string, bool>();

        public string SamlIdpUrl;   // set once the listener is up

        public ControllerService(Config cfg, Pki pki)
        {
            _cfg = cfg;
            _pki = pki;
        }

        private sealed class Reply : Exception
        {
            public readonly int Status;
            public readonly JToken Body;
            public readonly string Location;

            public Reply(int status, string message, JObject body = null, string location = null) : base(message)
            {
                Status = status;
                Body = body ?? new JObject { ["message"] = message };
                Location = location;
            }
        }

        public async Task Handle(HttpContext ctx)
        {
            var method = ctx.Request.Method;
            var path = ctx.Request.Path.Value ?? "/";
            var status = 200;
            JToken answer;
            try
            {
                if (path.StartsWith("/saml/idp"))
                {
                    await SamlIdp(ctx);
                    return;
                }
                if (method == "GET" && path == "/download/installer.sh" && _cfg.Installer != null)
                {
                    Program.Log("controller GET /download/installer.sh -> 200");
                    ctx.Response.ContentType = "application/octet-stream";
                    await ctx.Response.WriteAsync(_cfg.Installer);
                    return;
                }
                CheckApiVersion(ctx.Request.Headers.Accept.ToString());
                var body = await ReadBody(ctx);
                answer = await Route(method, path, ctx, body);
            }
            catch (Reply r)
            {
                status = r.Status;
                answer = r.Body;
                if (r.Location != null)
                {
                    ctx.Response.Headers.Location = r.Location;
                }
            }
            Program.Log($"controller {method} {path}{ctx.Request.QueryString} -> {status}" + (status >= 300 ? " " + answer.ToString(Formatting.None) : ""));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            ctx.Response.ContentLength = bytes.Length;
            await ctx.Response.Body.WriteAsync(bytes);
        }

        private async Task<JToken> Route(string method, string path, HttpContext ctx, JObject body)
        {
            switch (method + " " + path)
            {
                case "GET /certificate-authority/ca/":
                    return new JObject { ["certificate"] = _pki.Ca.ExportCertificatePem() };
                case "GET /certificate-authority/ca/next":
                    Claims(ctx);
                    if (_pki.NextCa == null)
                    {
                        throw new Reply(404, "No next CA certificate");
                    }
                    return new JObject { ["certificate"] = _pki.NextCa.ExportCertificatePem() };
                case "POST /certificate-authority/csr/client/":
                    return SignClientCertificate(Claims(ctx), body);
                case "GET /identity-providers/":
                    return new JObject { ["data"] = new JArray(_cfg.Providers.Select(ProviderJson)) };
                case "POST /authentication/":
                    return Authenticate(body);
                case "GET /authentication/refresh-token":
                    if (!_cfg.RefreshToken)
                    {
                        throw new Reply(404, "Token refresh not supported");
                    }
                    return new JObject { ["claimsToken"] = Reissue(Claims(ctx), null, null) };
                case "GET /authorization/":
                    return Authorize(ctx);
                case "POST /authentication/on-boarding/otp/initialize/":
                {
                    var (user, _) = CheckLogin(body);
                    return Seed(user);
                }
                case "POST /authentication/on-boarding/otp/":
                {
                    var (user, provider) = CheckLogin(body);
                    var otp = Obj(body, "otp");
                    await CheckSecondFactor(user, Str(otp, "otp"), Str(otp, "state"));
                    return AuthResponse(NewClaims(user, provider, body), OnBoardingCookie(provider, user), user);
                }
                case "POST /authentication/otp/initialize/":
                case "GET /authentication/otp/initialize/":
                {
                    var claims = Claims(ctx);
                    if (method == "POST" && _cfg.LegacyOtpInitialize)
                    {
                        throw new Reply(405, "Use GET for OTP initialization");
                    }
                    var id = method == "POST" ? Str(body, "providerId") : ctx.Request.Query["provider_id"].ToString();
                    RemedyProvider(id);
                    return Seed(ClaimsUser(claims));
                }
                case "POST /authentication/otp/":
                {
                    var claims = Claims(ctx);
                    RemedyProvider(Str(body, "providerId"));
                    await CheckSecondFactor(ClaimsUser(claims), Str(body, "otp"), Str(body, "state"));
                    return AuthResponse(Reissue(claims, "otp" + Str(body, "claimSuffix"), DateTime.UtcNow.ToString("o")), null);
                }
                case "POST /authentication/enter-password":
                    return EnterPassword(Claims(ctx), body);
                case "GET /device-scripts/download":
                    Claims(ctx);
                    return DownloadScripts(ctx.Request.Query["name"].ToArray());
            }
            if (method == "GET" && path.StartsWith("/identity-providers/by-id/"))
            {
                Guid.TryParse(path.Substring("/identity-providers/by-id/".Length), out var id);
                return ProviderJson(_cfg.Provider(id) ?? throw new Reply(404, "Unknown identity provider"));
            }
            if (method == "GET" && path.StartsWith("/identity-providers/"))
            {
                return ProviderJson(_cfg.Provider(Uri.UnescapeDataString(path.Substring("/identity-providers/".Length)))
                                    ?? throw new Reply(404, "Unknown identity provider"));
            }
            throw new Reply(404, $"No route {method} {path}");
        }

        // ---- helpers for requests

        private static async Task<JObject> ReadBody(HttpContext ctx)
        {
            var text = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text))
            {
                return new JObject();
            }
            try
            {
                return JToken.Parse(text) as JObject ?? new JObject();
            }
            catch (JsonException e)
            {
                throw new Reply(422, "Body is not JSON: " + e.Message);
            }
        }

        private static string Str(JObject o, string name)
        {
            var v = o?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return v == null || v.Type == JTokenType.Null ? null : v.ToString();
        }

        private static JObject Obj(JObject o, string name)
        {
            return o?.GetValue(name, StringComparison.OrdinalIgnoreCase) as JObject;
        }

        /// <summary>406 when the Accept header asks for a higher API version than the file allows.</summary>
        private void CheckApiVersion(string accept)
        {
            var m = Regex.Match(accept ?? "", @"version\s*=\s*(\d+)", RegexOptions.IgnoreCase);
            if (m.Success && int.Parse(m.Groups[1].Value) > _cfg.ApiVersion)
            {
                throw new Reply(406, $"API version {m.Groups[1].Value} not supported",
                    new JObject { ["message"] = $"API version {m.Groups[1].Value} not supported", ["maxVersion"] = _cfg.ApiVersion });
            }
        }

        /// <summary>The claims-token payload of the Bearer header (base64 JSON {claimsToken, untrustedClaimsToken}).</summary>
        private JObject Claims(HttpContext ctx)
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer "))
            {
                throw new Reply(401, "Authorization required");
            }
            JObject bearer;
            try
            {
                bearer = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(7).Trim())));
            }
            catch (Exception e) when (e is FormatException || e is JsonException)
            {
                throw new Reply(401, "Malformed authorization header");
            }
            ctx.Items["bearer"] = bearer;
            var claims = _pki.ReadToken(Str(bearer, "claimsToken"), out var error);
            if (claims == null)
            {
                throw new Reply(401, "Claims token rejected: " + error);
            }
            if (Pki.Expired(claims))
            {
                throw new Reply(401, "Claims token expired");
            }
            return claims;
        }

        private UserConfig ClaimsUser(JObject claims)
        {
            return _cfg.User((string)claims["provider"], (string)claims["plainClaims"]?["username"])
                   ?? throw new Reply(401, "User of the claims token is unknown");
        }

        private ProviderConfig RemedyProvider(string id)
        {
            if (!Guid.TryParse(id, out var guid) || _cfg.Provider(guid) == null)
            {
                throw new Reply(422, "Unknown provider id " + id);
            }
            return _cfg.Provider(guid);
        }

        private JObject ProviderJson(ProviderConfig p)
        {
            return new JObject
            {
                ["name"] = p.Name,
                ["displayName"] = p.DisplayName ?? p.Name,
                ["default"] = p.Default,
                ["type"] = p.Type,
                ["id"] = p.Id.ToString("D"),
                ["redirectUrl"] = p.RedirectUrl ?? (p.IsSaml ? IdpUrl(p) : null)
            };
        }

        // ---- sign-in

        /// <summary>Checks the first factor of a LoginContract: credentials, SAML response or certificate-signed data.</summary>
        private (UserConfig, ProviderConfig) CheckLogin(JObject req)
        {
            var provider = _cfg.Provider(Str(req, "providerName")) ?? throw new Reply(401, "Unknown identity provider");
            UserConfig user;
            if (provider.IsSaml)
            {
                var saml = Str(req, "samlResponse");
                if (string.IsNullOrEmpty(saml))
                {
                    throw new Reply(303, "Sign in at the identity provider", null, IdpUrl(provider));
                }
                user = ReadSamlResponse(saml, provider);
            }
            else if (provider.IsCertificate)
            {
                user = CheckSignedData(Obj(req, "signedData"), provider);
            }
            else if (provider.IsCredentials)
            {
                user = _cfg.User(provider.Name, Str(req, "username"));
                if (user == null || user.Password != Str(req, "password"))
                {
                    throw new Reply(401, "Invalid username or password");
                }
            }
            else
            {
                throw new Reply(401, $"Provider type {provider.Type} is not supported");
            }
            return (user, provider);
        }

        private JObject Authenticate(JObject req)
        {
            var (user, provider) = CheckLogin(req);
            var cookie = Str(req, "onBoardingCookie");
            if (user.Mfa != null && !CheckOnBoardingCookie(cookie, provider, user))
            {
                throw new Reply(412, "Second factor on-boarding required", new JObject
                {
                    ["otpRequired"] = true,
                    ["otpMessage"] = user.Mfa.Message,
                    ["message"] = "Second factor on-boarding required"
                });
            }
            if (user.NextPassword != null)
            {
                user.Password = user.NextPassword;
                user.NextPassword = null;
            }
            return AuthResponse(NewClaims(user, provider, req), user.Mfa != null ? cookie : null, user);
        }

        private JObject AuthResponse(string claimsToken, string cookie, UserConfig user = null)
        {
            return new JObject
            {
                ["claimsToken"] = claimsToken,
                ["onDemandClaims"] = _cfg.OnDemandClaims,
                ["deviceScriptChecksums"] = new JArray(_cfg.DeviceScripts.Select(s => new JObject
                {
                    ["name"] = s.Name,
                    ["checksum"] = Pki.Sha256Hex(s.Content ?? ""),
                    ["args"] = s.Args
                })),
                ["onBoardingCookie"] = cookie,
                ["dnsServers"] = JArray.FromObject(_cfg.DnsServers),
                ["dnsSearchDomains"] = JArray.FromObject(_cfg.DnsSearchDomains),
                ["fipsEnabled"] = _cfg.FipsEnabled,
                ["blockLocalDnsRequests"] = _cfg.BlockLocalDnsRequests,
                ["passwordWarning"] = user?.PasswordWarning,
                ["inactivityTimeoutMinutes"] = _cfg.InactivityTimeoutMinutes
            };
        }

        private string NewClaims(UserConfig user, ProviderConfig provider, JObject req)
        {
            var plain = new JObject
            {
                ["username"] = user.Username,
                ["firstName"] = user.FirstName,
                ["lastName"] = user.LastName,
                ["deviceId"] = Str(req, "deviceId"),
                ["platform"] = Str(req, "platform"),
                ["hostname"] = Str(req, "hostname")
            };
            if (user.Claims != null)
            {
                plain.Merge(user.Claims);
            }
            var payload = new JObject
            {
                ["tokenId"] = Guid.NewGuid().ToString(),
                ["distinguishedName"] = $"CN={user.Username},OU={provider.Name}",
                ["provider"] = provider.Name,
                ["expires"] = DateTime.UtcNow.AddMinutes(_cfg.ClaimsTokenMinutes).ToString("o"),
                ["plainClaims"] = plain
            };
            Program.Log($"controller issued claims token {payload["tokenId"]} for {user.Username}@{provider.Name}");
            return _pki.MakeToken(payload, _cfg.ZipClaimsToken);
        }

        /// <summary>A new claims token with the claims of the old one, optionally one claim added.</summary>
        private string Reissue(JObject claims, string claim, string value)
        {
            var payload = (JObject)claims.DeepClone();
            payload["tokenId"] = Guid.NewGuid().ToString();
            payload["expires"] = DateTime.UtcNow.AddMinutes(_cfg.ClaimsTokenMinutes).ToString("o");
            if (claim != null)
            {
                ((JObject)payload["plainClaims"])[claim] = value;
            }
            Program.Log($"controller reissued claims token {payload["tokenId"]} (was {claims["tokenId"]})" + (claim != null ? $" with claim {claim}" : ""));
            return _pki.MakeToken(payload, _cfg.ZipClaimsToken);
        }

        private string IdpUrl(ProviderConfig p)
        {
            return SamlIdpUrl + "?provider=" + Uri.EscapeDataString(p.Name);
        }

        private UserConfig ReadSamlResponse(string samlResponse, ProviderConfig provider)
        {
            string xml;
            try
            {
                xml = Encoding.UTF8.GetString(Convert.FromBase64String(samlResponse));
            }
            catch (FormatException)
            {
                throw new Reply(401, "SAML response is not base64");
            }
            string Field(string pattern) => WebUtility.HtmlDecode(Regex.Match(xml, pattern).Groups[1].Value);
            var issuer = Field("<saml:Issuer>(.*?)</saml:Issuer>");
            var nameId = Field("<saml:NameID>(.*?)</saml:NameID>");
            var instant = Field("IssueInstant=\"(.*?)\"");
            var id = Field(" ID=\"(.*?)\"");
            if (!_pki.CheckMac($"{issuer}|{nameId}|{instant}|{id}", Field("<SignatureValue>(.*?)</SignatureValue>")))
            {
                throw new Reply(401, "SAML response not issued by this identity provider");
            }
            if (issuer != provider.Name)
            {
                throw new Reply(401, "SAML response is for another provider");
            }
            if (DateTime.Parse(instant, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime().AddMinutes(_cfg.ClaimsTokenMinutes) < DateTime.UtcNow)
            {
                throw new Reply(401, "SAML response expired");
            }
            return _cfg.User(provider.Name, nameId) ?? throw new Reply(401, "Unknown SAML user");
        }

        /// <summary>signedData {data: base64 UTC time, certificate: base64 DER, signature: base64}; the certificate's CN names the user.</summary>
        private UserConfig CheckSignedData(JObject signedData, ProviderConfig provider)
        {
            if (signedData == null)
            {
                throw new Reply(401, "Signed data missing");
            }
            try
            {
                var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Str(signedData, "certificate")));
                var data = Convert.FromBase64String(Str(signedData, "data"));
                var signature = Convert.FromBase64String(Str(signedData, "signature"));
                var time = DateTime.Parse(Encoding.UTF8.GetString(data), null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
                if (Math.Abs((DateTime.UtcNow - time).TotalMinutes) > 5)
                {
                    throw new Reply(401, "Signed time is too far off");
                }
                if (DateTime.Now < cert.NotBefore || DateTime.Now > cert.NotAfter)
                {
                    throw new Reply(401, "Certificate is not valid now");
                }
                if (!VerifySignature(cert, data, signature))
                {
                    throw new Reply(401, "Signature does not match the certificate");
                }
                var user = _cfg.User(provider.Name, cert.GetNameInfo(X509NameType.SimpleName, false))
                           ?? throw new Reply(401, "No user for certificate " + cert.Subject);
                if (user.Certificate != null && !string.Equals(user.Certificate, cert.Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Reply(401, "Certificate " + cert.Thumbprint + " is not trusted for " + user.Username);
                }
                return user;
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentNullException)
            {
                throw new Reply(401, "Signed data unreadable: " + e.Message);
            }
        }

        private static bool VerifySignature(X509Certificate2 cert, byte[] data, byte[] signature)
        {
            var hashes = new[] { HashAlgorithmName.SHA256, HashAlgorithmName.SHA1, HashAlgorithmName.SHA384, HashAlgorithmName.SHA512 };
            using (var rsa = cert.GetRSAPublicKey())
            {
                if (rsa != null)
                {
                    return hashes.Any(h => rsa.VerifyData(data, signature, h, RSASignaturePadding.Pkcs1));
                }
            }
            using (var ec = cert.GetECDsaPublicKey())
            {
                return ec != null && hashes.Any(h => ec.VerifyData(data, signature, h, DSASignatureFormat.Rfc3279DerSequence)
                                                     || ec.VerifyData(data, signature, h, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
            }
        }

        private JObject EnterPassword(JObject claims, JObject req)
        {
            var providerId = Str(req, "providerId");
            var provider = providerId != null ? RemedyProvider(providerId) : _cfg.Provider((string)claims["provider"]);
            var username = (string)claims["plainClaims"]?["username"];
            UserConfig user;
            if (provider.IsSaml)
            {
                user = ReadSamlResponse(Str(req, "samlResponse") ?? "", provider);
            }
            else if (provider.IsCertificate)
            {
                user = CheckSignedData(Obj(req, "signedData"), provider);
            }
            else
            {
                user = _cfg.User(provider.Name, username);
                if (user == null || user.Password != Str(req, "password"))
                {
                    throw new Reply(401, "Invalid password");
                }
            }
            if (!string.Equals(user.Username, username, StringComparison.OrdinalIgnoreCase))
            {
                throw new Reply(401, "Another user signed in");
            }
            return AuthResponse(Reissue(claims, "password" + Str(req, "claimSuffix"), DateTime.UtcNow.ToString("o")), null);
        }

        // ---- second factor

        private string OnBoardingCookie(ProviderConfig provider, UserConfig user)
        {
            var text = provider.Name + "\n" + user.Username;
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "." + _pki.Mac(text);
        }

        private bool CheckOnBoardingCookie(string cookie, ProviderConfig provider, UserConfig user)
        {
            return cookie != null && OnBoardingCookie(provider, user) == cookie;
        }

        /// <summary>The seed answer of otp/initialize for the user's second factor.</summary>
        private JObject Seed(UserConfig user)
        {
            var mfa = user.Mfa ?? throw new Reply(422, "No second factor configured for " + user.Username);
            switch (mfa.Kind.ToLowerInvariant())
            {
                case "secret":
                    if (mfa.Registered)
                    {
                        return new JObject { ["type"] = "Initialized" };
                    }
                    var secret = _secrets.GetOrAdd(user.Username, _ => mfa.Secret ?? Pki.NewBase32Secret());
                    var label = Uri.EscapeDataString(_cfg.HostName + ":" + user.Username);
                    var otpAuthUrl = $"otpauth://totp/{label}?secret={secret}&issuer={Uri.EscapeDataString(_cfg.HostName)}";
                    return new JObject
                    {
                        ["type"] = "Secret",
                        ["secret"] = secret,
                        // the otpauth URL as a QR code, base64 of a PNG
                        ["barcode"] = Convert.ToBase64String(new QRCoder.PngByteQRCode(new QRCoder.QRCodeGenerator()
                            .CreateQrCode(otpAuthUrl, QRCoder.QRCodeGenerator.ECCLevel.M)).GetGraphic(4)),
                        ["otpAuthUrl"] = otpAuthUrl
                    };
                case "radius":
                    var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
                    _radiusStates[state] = user.Username;
                    return new JObject { ["type"] = "RadiusChallenge", ["responseMessage"] = mfa.Challenge, ["state"] = state, ["timeout"] = mfa.Timeout };
                case "push":
                    return new JObject { ["type"] = "Push", ["sendPassword"] = mfa.SendPassword, ["timeout"] = mfa.Timeout };
                case "fido2":
                    var challenge = new JObject
                    {
                        ["rpId"] = _cfg.HostName,
                        ["user"] = user.Username,
                        ["challenge"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                    }.ToString(Formatting.None);
                    _fido2Challenges[challenge] = user.Username;
                    return new JObject
                    {
                        ["type"] = "Fido2",
                        ["challenge"] = challenge,
                        ["isRegistrationFlow"] = !mfa.Registered && !_fido2Keys.ContainsKey(user.Username)
                    };
                default:
                    throw new Reply(422, "Unknown second factor kind " + mfa.Kind);
            }
        }

        private async Task CheckSecondFactor(UserConfig user, string otp, string state)
        {
            var mfa = user.Mfa ?? throw new Reply(422, "No second factor configured for " + user.Username);
            switch (mfa.Kind.ToLowerInvariant())
            {
                case "secret":
                    var secret = _secrets.TryGetValue(user.Username, out var s) ? s : mfa.Secret;
                    if (!Pki.CheckTotp(secret, otp))
                    {
                        throw new Reply(401, "Invalid one-time password");
                    }
                    break;
                case "radius":
                    if (state == null || !_radiusStates.TryRemove(state, out var stateUser) || stateUser != user.Username)
                    {
                        throw new Reply(401, "Unknown RADIUS state");
                    }
                    if (otp != mfa.Answer)
                    {
                        throw new Reply(401, "RADIUS rejected the answer");
                    }
                    break;
                case "push":
                    await Task.Delay(TimeSpan.FromSeconds(mfa.DelaySeconds));
                    if (mfa.SendPassword ? otp != user.Password : otp != "push")
                    {
                        throw new Reply(422, "Unexpected push answer");
                    }
                    if (!mfa.Approve)
                    {
                        throw new Reply(401, "Push request denied");
                    }
                    break;
                case "fido2":
                    CheckFido2(user, otp);
                    break;
                default:
                    throw new Reply(422, "Unknown second factor kind " + mfa.Kind);
            }
            Program.Log($"controller second factor ({mfa.Kind}) accepted for {user.Username}");
        }

        /// <summary>
        /// The security key's answer: JSON {type, rpId, credentialId: base64url(SHA-256(publicKey)), publicKey: base64 SPKI DER,
        /// signature: base64 DER ECDSA-SHA256 over the challenge text}. Registration stores the key; later answers must use it.
        /// </summary>
        private void CheckFido2(UserConfig user, string answerText)
        {
            try
            {
                var answer = JObject.Parse(answerText ?? "");
                var publicKey = (string)answer["publicKey"] ?? "";
                if ((string)answer["rpId"] != _cfg.HostName)
                {
                    throw new Reply(401, "FIDO2 answer is for another relying party");
                }
                if ((string)answer["type"] != "webauthn.create" && _fido2Keys.TryGetValue(user.Username, out var known) && known != publicKey)
                {
                    throw new Reply(401, "FIDO2 key is not the registered one");
                }
                var spki = Convert.FromBase64String(publicKey);
                var credentialId = Convert.ToBase64String(SHA256.HashData(spki)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                var signature = Convert.FromBase64String((string)answer["signature"] ?? "");
                using (var ec = ECDsa.Create())
                {
                    ec.ImportSubjectPublicKeyInfo(spki, out _);
                    // Unlike WebAuthn, where the authenticator signs its authenticator data
                    // together with a hash of the client data, this stub verifies the signature
                    // over the challenge text itself. It also accepts the public key carried in
                    // the answer.
                    var challenge = _fido2Challenges.Where(kv => kv.Value == user.Username).Select(kv => kv.Key).FirstOrDefault(c =>
                        ec.VerifyData(Encoding.UTF8.GetBytes(c), signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
                    if (challenge == null || (string)answer["credentialId"] != credentialId)
                    {
                        throw new Reply(401, "FIDO2 signature does not match a pending challenge");
                    }
                    _fido2Challenges.TryRemove(challenge, out _);
                }
                _fido2Keys[user.Username] = publicKey;
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is System.Security.Cryptography.CryptographicException)
            {
                throw new Reply(401, "FIDO2 answer unreadable: " + e.Message);
            }
        }

        // ---- authorization and certificates

        private JObject Authorize(HttpContext ctx)
        {
            var claims = Claims(ctx);
            var user = ClaimsUser(claims);
            var untrusted = Str((JObject)ctx.Items["bearer"], "untrustedClaimsToken");
            if (untrusted != null)
            {
                try
                {
                    var device = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(untrusted)));
                    Program.Log("controller device claims of " + user.Username + ": " + device["plain"]?.ToString(Formatting.None));
                }
                catch (Exception e) when (e is FormatException || e is JsonException)
                {
                    throw new Reply(422, "Untrusted claims token unreadable");
                }
            }
            _licensed[user.Username] = true;
            if (_cfg.LicenseLimit > 0 && _licensed.Count > _cfg.LicenseLimit)
            {
                _licensed.TryRemove(user.Username, out _);
                throw new Reply(402, "Licence limit reached");
            }
            var userIndex = _cfg.Users.IndexOf(user);
            var sites = _cfg.Sites.Where(s => user.Sites == null || user.Sites.Contains(s.Name)).Select(site => new JObject
            {
                ["entitlementToken"] = EntitlementToken(site, user, userIndex, claims),
                ["siteName"] = site.Name,
                ["siteId"] = site.Id.ToString("D"),
                ["tokenVersion"] = site.TokenVersion,
                ["apiVersion"] = site.ApiVersion,
                ["routing"] = new JObject
                {
                    ["routes"] = JArray.FromObject(site.Routes),
                    ["excludedRoutes"] = JArray.FromObject(site.ExcludedRoutes),
                    ["entitlementBasedRouting"] = site.EntitlementBasedRouting
                },
                ["gateways"] = new JArray(site.Gateways.Select(g => new JObject
                {
                    ["host"] = (g.Host ?? _cfg.HostName) + ":" + g.BoundPort,
                    ["name"] = g.Name,
                    ["weight"] = g.Weight
                })),
                ["vpnProtocol"] = site.VpnProtocol,
                ["spaKey"] = site.SpaKey
            });
            return new JObject
            {
                ["sites"] = new JArray(sites),
                ["ringfenceRules"] = _cfg.RingfenceRules,
                ["deviceRingfence"] = _cfg.DeviceRingfence,
                ["tamperProofing"] = _cfg.TamperProofing,
                ["clientUpdateUrl"] = _cfg.ClientUpdateUrl ?? (_cfg.Installer == null ? null : SamlIdpUrl.Replace("/saml/idp", "/download/installer.sh")),
                ["messageOfTheDay"] = user.MessageOfTheDay ?? _cfg.MessageOfTheDay
            };
        }

        private string EntitlementToken(SiteConfig site, UserConfig user, int userIndex, JObject claims)
        {
            var entitlements = new JArray(site.Entitlements.Select(e =>
            {
                var copy = (JObject)e.DeepClone();
                copy["conditions"] ??= new JArray();
                copy["actions"] ??= new JArray();
                return copy;
            }));
            var payload = new JObject
            {
                ["tokenId"] = Guid.NewGuid().ToString(),
                ["claimsTokenId"] = claims["tokenId"],
                ["username"] = user.Username,
                ["siteName"] = site.Name,
                ["siteId"] = site.Id.ToString("D"),
                ["allocatedIp"] = new JObject
                {
                    ["v4"] = Offset((string)site.AllocatedIp?["v4"], userIndex),
                    ["v6"] = Offset((string)site.AllocatedIp?["v6"], userIndex)
                },
                ["expires"] = DateTime.UtcNow.AddMinutes(_cfg.EntitlementTokenMinutes).ToString("o"),
                ["entitlements"] = entitlements
            };
            Program.Log($"controller issued entitlement token {payload["tokenId"]} for {user.Username} on site {site.Name}");
            return _pki.MakeToken(payload, true);
        }

        /// <summary>The address plus n (each user its own address); null stays null.</summary>
        private static string Offset(string address, int n)
        {
            if (address == null)
            {
                return null;
            }
            var bytes = IPAddress.Parse(address).GetAddressBytes();
            for (var i = bytes.Length - 1; i >= 0 && n > 0; i--)
            {
                var sum = bytes[i] + n;
                bytes[i] = (byte)(sum & 0xff);
                n = sum >> 8;
            }
            return new IPAddress(bytes).ToString();
        }

        private JObject SignClientCertificate(JObject claims, JObject body)
        {
            PublicKey key;
            try
            {
                key = Pki.ReadPublicKey(Str(body, "publicKey") ?? "");
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentException)
            {
                throw new Reply(422, "Public key unreadable: " + e.Message);
            }
            var cert = _pki.Issue((string)claims["distinguishedName"], key, false, null, _cfg.ClientCertificateDays);
            Program.Log($"controller signed client certificate {cert.Subject} serial {cert.SerialNumber}");
            return new JObject { ["certificate"] = cert.ExportCertificatePem() };
        }

        /// <summary>data[]: {name, data: base64 of the script, zip: None}.</summary>
        private JObject DownloadScripts(string[] names)
        {
            var files = _cfg.DeviceScripts.Where(s => names.Contains(s.Name)).Select(s => new JObject
            {
                ["name"] = s.Name,
                ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(s.Content ?? "")),
                ["zip"] = "None"
            });
            return new JObject { ["data"] = new JArray(files) };
        }

        // ---- SAML identity provider (plain HTTP page)

        private async Task SamlIdp(HttpContext ctx)
        {
            var provider = ctx.Request.HasFormContentType
                ? _cfg.Provider(ctx.Request.Form["provider"].ToString())
                : _cfg.Provider(ctx.Request.Query["provider"].ToString());
            string html;
            ctx.Response.ContentType = "text/html; charset=utf-8";
            if (provider == null || !provider.IsSaml)
            {
                ctx.Response.StatusCode = 404;
                html = "<html><body><p>Unknown SAML provider.</p></body></html>";
            }
            else if (ctx.Request.Method == "GET")
            {
                html = "<html><body><h1>Sign in to " + WebUtility.HtmlEncode(provider.DisplayName ?? provider.Name) + "</h1>"
                       + "<form method=\"post\" action=\"" + ctx.Request.Path + "\">"
                       + "<input type=\"hidden\" name=\"provider\" value=\"" + WebUtility.HtmlEncode(provider.Name) + "\"/>"
                       + "<p>Username <input name=\"username\"/></p><p>Password <input name=\"password\" type=\"password\"/></p>"
                       + "<p><input type=\"submit\" value=\"Sign in\"/></p></form></body></html>";
            }
            else
            {
                var username = ctx.Request.Form["username"].ToString();
                var user = _cfg.User(provider.Name, username);
                if (user == null || user.Password != ctx.Request.Form["password"].ToString())
                {
                    ctx.Response.StatusCode = 401;
                    html = "<html><body><p>Invalid username or password.</p></body></html>";
                }
                else
                {
                    var saml = SamlResponse(provider, user);
                    html = "<html><body onload=\"document.forms[0].submit()\">"
                           + "<form method=\"post\" action=\"" + WebUtility.HtmlEncode(_cfg.SamlReceiver) + "\">"
                           + "<input type=\"hidden\" name=\"SAMLResponse\" value=\"" + saml + "\"/>"
                           + "<noscript><input type=\"submit\" value=\"Continue\"/></noscript></form></body></html>";
                }
            }
            Program.Log($"saml-idp {ctx.Request.Method} -> {ctx.Response.StatusCode}");
            await ctx.Response.WriteAsync(html);
        }

        private string SamlResponse(ProviderConfig provider, UserConfig user)
        {
            var id = "_" + Guid.NewGuid().ToString("N");
            var instant = DateTime.UtcNow.ToString("o");
            var name = WebUtility.HtmlEncode(user.Username);
            var issuer = WebUtility.HtmlEncode(provider.Name);
            // Unlike a SAML 2.0 response, which carries an XML signature, this stub puts a MAC
            // over issuer, name, instant and id into a bare SignatureValue element.
            // ReadSamlResponse then reads these fields back with regular expressions.
            var xml = "<samlp:Response xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\" xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\""
                      + $" ID=\"{id}\" IssueInstant=\"{instant}\">\n"
                      + $"<saml:Issuer>{issuer}</saml:Issuer>\n"
                      + $"<saml:Assertion><saml:Subject>\n<saml:NameID>{name}</saml:NameID>\n</saml:Subject></saml:Assertion>\n"
                      + $"<SignatureValue>{_pki.Mac($"{provider.Name}|{user.Username}|{instant}|{id}")}</SignatureValue>\n"
                      + "</samlp:Response>";
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
        }
    }
}
