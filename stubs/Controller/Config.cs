// Stand-in for the controller server and gateway: the JSON file that drives every answer.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public class Config
    {
        public string HostName = "localhost";         // TLS name of controller and gateways
        public int Port;                              // controller HTTPS port, 0 = any free
        public int SamlPort;                          // plain HTTP port of the SAML identity-provider page
        public string SamlReceiver = "http://127.0.0.1:29001/saml";
        public int ApiVersion = 4;                    // highest API version accepted (406 above it)
        public int ClaimsTokenMinutes = 60;
        public int EntitlementTokenMinutes = 60;
        public int ClientCertificateDays = 30;
        public bool ZipClaimsToken = true;
        public bool RefreshToken = true;              // false: /authentication/refresh-token answers 404
        public bool NextCa;                           // true: /certificate-authority/ca/next offers a second CA
        public bool LegacyOtpInitialize;              // true: POST otp/initialize answers 405 (GET works)
        public int LicenseLimit;                      // >0: more distinct users than this get 402 on /authorization/
        public List<string> DnsServers = new List<string>();
        public List<string> DnsSearchDomains = new List<string>();
        public bool FipsEnabled;
        public bool BlockLocalDnsRequests;
        public int InactivityTimeoutMinutes;
        public string MessageOfTheDay;
        public string ClientUpdateUrl;
        public string Installer;                      // content of the client installer served at <saml-idp http>/download/installer.sh; offered as clientUpdateUrl when that is unset
        public bool TamperProofing;
        public bool DeviceRingfence;
        public JArray RingfenceRules = new JArray();
        public JArray OnDemandClaims = new JArray();
        public List<ScriptConfig> DeviceScripts = new List<ScriptConfig>();
        public List<ProviderConfig> Providers = new List<ProviderConfig>();
        public List<UserConfig> Users = new List<UserConfig>();
        public List<SiteConfig> Sites = new List<SiteConfig>();

        public ProviderConfig Provider(string name)
        {
            return Providers.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public ProviderConfig Provider(Guid id)
        {
            return Providers.FirstOrDefault(p => p.Id == id);
        }

        /// <summary>A user belongs to one provider by name, or to every provider when none is named.</summary>
        public UserConfig User(string provider, string username)
        {
            return Users.FirstOrDefault(u => username != null && string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)
                && (u.Provider == null || string.Equals(u.Provider, provider, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class ProviderConfig
    {
        public string Name;
        public string DisplayName;
        public string Type = "localdatabase";  // localdatabase, radius, ldap, credentials, saml, certificate, ldapcertificate, ...
        public Guid Id;
        public bool Default;
        public string RedirectUrl;

        public bool IsCredentials => new[] { "radius", "localdatabase", "ldap", "credentials" }.Contains(Type.ToLowerInvariant());
        public bool IsSaml => Type.ToLowerInvariant() == "saml";
        public bool IsCertificate => Type.ToLowerInvariant().EndsWith("certificate");
    }

    public class UserConfig
    {
        public string Username;
        public string Password;
        public string NextPassword;            // becomes the password after the first sign-in (changed elsewhere)
        public string Provider;                // provider name, null = any
        public string FirstName;
        public string LastName;
        public MfaConfig Mfa;                  // second factor: on-boarding and OTP remedies
        public string Certificate;             // certificate sign-in: SHA-1 thumbprint of the one accepted certificate, null = any naming the user
        public JObject PasswordWarning;        // {message, expires}
        public string MessageOfTheDay;         // overrides the global one
        public List<string> Sites;             // site names, null = all
        public JObject Claims;                 // extra plain claims
    }

    public class MfaConfig
    {
        public string Kind = "secret";         // secret, radius, push, fido2
        public string Secret;                  // base32 TOTP secret (kind secret)
        public bool Registered;                // secret/fido2 already registered: no new seed is handed out
        public string Message = "Enter the one-time password";
        public string Challenge = "Enter the code sent to you";   // RADIUS challenge text
        public string Answer;                  // RADIUS expected answer
        public bool SendPassword;              // push: the client sends the password instead of "push"
        public bool Approve = true;            // push: approved or denied
        public int DelaySeconds = 1;           // push: seconds until the answer
        public int Timeout = 60;
    }

    public class SiteConfig
    {
        public string Name;
        public Guid Id;
        public int ApiVersion = 4;
        public int TokenVersion = 1;
        public string VpnProtocol = "TLS";
        public string SpaKey;
        public List<GatewayConfig> Gateways = new List<GatewayConfig>();
        public List<string> Routes = new List<string>();
        public List<string> ExcludedRoutes = new List<string>();
        public bool EntitlementBasedRouting;
        public JObject AllocatedIp;            // {v4, v6}: first address, each user gets base + index in the file
        public JArray Entitlements = new JArray();
        public List<string> GatewayRoutes = new List<string>();   // sent in the ROUTES packet
        public int PingSeconds = 30;
        public List<NotificationConfig> Notifications = new List<NotificationConfig>();
    }

    public class GatewayConfig
    {
        public string Name;
        public string Host;                    // TLS name, default Config.HostName
        public int Port;                       // 0 = any free
        public int Weight = 100;
        public bool Down;                      // true: nothing listens on its port
        public bool RefuseClientCertificate;   // true: the TLS handshake refuses every client certificate
        [Newtonsoft.Json.JsonIgnore] public int BoundPort;   // the port actually listened on
    }

    public class NotificationConfig
    {
        public string Method;                  // on_display_message, on_otp_authentication, on_reason, ...
        public JObject Params = new JObject(); // "$claimsTokenId", "$entitlementTokenId", "$username" are filled in
        public int DelaySeconds;
    }

    public class ScriptConfig
    {
        public string Name;
        public string Content;
        public string Args;
    }
}
