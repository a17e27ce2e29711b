/*
 * Applies configuration requests to an IConfiguratorManager and reports what is stored there.
 * ParseConfigureParams turns the request into ConfiguratorParams, then runs one Parse step per
 * setting. Each step stores its value through the manager and returns a result, or null when its
 * input was absent. GetConfig builds one status entry per setting from the manager's current
 * values, and RemoveConfig clears them all. Controller URLs are reduced to a hostname by
 * GetHostname, which also keys the stored CA certificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Configurator
{
    public class ConfigureParser
    {
        /// <summary>
        /// Every read and write of stored configuration goes through this manager.
        /// </summary>
        private readonly IConfiguratorManager _configuratorManager;

        public ConfigureParser(IConfiguratorManager configuratorManager)
        {
            _configuratorManager = configuratorManager;
        }
    

        /// <summary>
        /// The steps run in a fixed order and independently: a failed step does not stop later
        /// ones, and earlier steps have already stored their values. The trusted-certificate step
        /// gets the controller URL from this same request, not the stored one.
        /// </summary>
        public List<ParseResultContract> ParseConfigureParams(ConfigurationContract configurationContract)
        {
            var configuratorParams = ConfiguratorParams.ParseFromContract(_configuratorManager, configurationContract);

            List<ParseResultContract> parsedParams = new List<ParseResultContract>
            {
                ParseCredentials(configuratorParams.Username, configuratorParams.Password),
                ParseControllerUrl(configuratorParams.ControllerUrl),
                ParseProvider(configuratorParams.ProviderName),
                ParseTrustedCertificatePath(configuratorParams.TrustedCaPath, configuratorParams.ControllerUrl),
                ParseAuthenticationCertificate(configuratorParams.AuthenticationCertificatePath, configuratorParams.AuthenticationCertificatePassword)
            };

            // Steps whose input was missing return null; removing them leaves results only for
            // settings the request actually tried to set.
            parsedParams.RemoveAll(contract => contract == null);

            return parsedParams;
        }
    

        /// <summary>
        /// These values become Identifier (serialized as "type") on the status entries built by
        /// GetConfig.
        /// </summary>
        public const string ControllerUrlIdentifier = "controllerurl";
        public const string TrustedCertificateIdentifier = "trustedcertificatepath";
        public const string ProviderIdentifier = "identityprovider";
        public const string CredentialsIdentifier = "credentials";
        public const string AuthenticationCertificateIdentifier = "authenticationcertificatepath";

        /// <summary>
        /// Clears every stored setting and always reports success.
        /// </summary>
        public GenericContract RemoveConfig()
        {
            // The CA certificate is stored under the hostname, so the hostname has to be read
            // before RemoveControllerUrl erases the URL it comes from.
            var currentStoredHostname = GetHostname(_configuratorManager.ServiceControllerUrl);

            _configuratorManager.RemoveControllerUrl();
            _configuratorManager.RemoveProvider();
            _configuratorManager.RemoveCredentials();
            _configuratorManager.RemoveCaCert(currentStoredHostname);
            _configuratorManager.RemoveAuthenticationCertificateName();
            return new GenericContract()
            {
                Success = true
            };
        }

        /// <summary>
        /// Controller URL, trusted certificate and provider entries are always included, in that
        /// order. Credential and authentication-certificate entries are appended only when
        /// ignoreAuthenticationParameters is false.
        /// </summary>
        public StoredConfigurationContract GetConfig(bool ignoreAuthenticationParameters)
        {
            List<ConfigurationInformationContract> configs = new List<ConfigurationInformationContract>
            {
                GetControllerUrlResponse(),
                GetTrustedCertResponse(_configuratorManager.ServiceControllerUrl),
                GetProviderResponse()
            };

            if (!ignoreAuthenticationParameters)
            {
                configs.Add(GetCredentialsResponse());
                configs.Add(GetAuthenticationCertificateResponse());
            }

            return new StoredConfigurationContract()
            {
                Configs = configs
            };
        }

        /// <summary>
        /// Reports the hostname that GetHostname extracts, not the stored URL text. A URL that is
        /// missing or does not normalize counts as not configured.
        /// </summary>
        public ConfigurationInformationContract GetControllerUrlResponse()
        {
            var output = new ConfigurationInformationContract
            {
                Identifier = ControllerUrlIdentifier,
                Configured = false,
                Response = "Controller URL is not configured"
            };
            var currentControllerUrl = GetHostname(_configuratorManager.ServiceControllerUrl);

            if (string.IsNullOrEmpty(currentControllerUrl))
            {
                return output;
            }

            output.Configured = true;
            output.Response = $"Controller URL set to '{currentControllerUrl}'";
            output.Value = currentControllerUrl;
            return output;
        }

        /// <summary>
        /// There are three outcomes. With no usable hostname, the generic "not configured" message
        /// is returned. With no CA certificate for that hostname, a message naming the hostname is
        /// returned. Otherwise the entry is configured. Value is never set here, so it stays "".
        /// </summary>
        private ConfigurationInformationContract GetTrustedCertResponse(string storedControllerUrl)
        {
            var output = new ConfigurationInformationContract
            {
                Identifier = TrustedCertificateIdentifier,
                Configured = false,
                Response = "Trusted CA certificate is not configured"
            };

            if (string.IsNullOrEmpty(storedControllerUrl))
            {
                return output;
            }
            var currentControllerUrl = GetHostname(storedControllerUrl);

            if (string.IsNullOrEmpty(currentControllerUrl))
            {
                return output;
            }

            if (string.IsNullOrEmpty(_configuratorManager.GetCaCert(currentControllerUrl)))
            {
                output.Response = $"Trusted CA certificate is not configured for controller URL '{currentControllerUrl}'";
                return output;
            }

            output.Configured = true;
            output.Response = $"Trusted CA certificate is configured for controller URL '{currentControllerUrl}'";
            return output;
        }

        public ConfigurationInformationContract GetProviderResponse()
        {
            var output = new ConfigurationInformationContract
            {
                Identifier = ProviderIdentifier,
                Configured = false,
                Response = "Identity provider is not configured"
            };

            var currentServiceProvider = _configuratorManager.ServiceProvider;

            if (string.IsNullOrEmpty(currentServiceProvider))
            {
                return output;
            }

            output.Configured = true;
            output.Response = $"Identity provider is set to '{currentServiceProvider}'";
            output.Value = currentServiceProvider;
            return output;
        }

        /// <summary>
        /// Configured is true only when both username and password are present; the password itself
        /// is never reported.
        /// </summary>
        private ConfigurationInformationContract GetCredentialsResponse()
        {
            var output = new ConfigurationInformationContract
            {
                Identifier = CredentialsIdentifier,
                Configured = false
            };
            var currentCredentials = _configuratorManager.GetCredentials();

            // && binds tighter than ||, so this reads as "null, or both empty". The null test
            // short-circuits before either property is read.
            if (currentCredentials == null || string.IsNullOrEmpty(currentCredentials.Username) && string.IsNullOrEmpty(currentCredentials.Password))
            {
                output.Response = "Neither username nor password is configured";
                return output;
            }

            if (!string.IsNullOrEmpty(currentCredentials.Username) && !string.IsNullOrEmpty(currentCredentials.Password))
            {
                output.Configured = true;
                output.Response = $"Username is set to '{currentCredentials.Username}' and password exists";
                return output;
            }

            if (!string.IsNullOrEmpty(currentCredentials.Username) && string.IsNullOrEmpty(currentCredentials.Password))
            {
                output.Response = $"Username is set to '{currentCredentials.Username}' but no password exists";
                return output;
            }

            return output;
        }

        /// <summary>
        /// Configured needs both a stored certificate name and a certificate that the manager can
        /// still find under that name.
        /// </summary>
        private ConfigurationInformationContract GetAuthenticationCertificateResponse()
        {
            var output = new ConfigurationInformationContract
            {
                Identifier = AuthenticationCertificateIdentifier,
                Configured = false,
                Response = "Authentication certificate is not configured"
            };

            var currentAuthenticationCertificateName = _configuratorManager.ServiceAuthenticationCertificateName;

            if (string.IsNullOrEmpty(currentAuthenticationCertificateName) || _configuratorManager.GetAuthenticationCert(currentAuthenticationCertificateName) == null)
            {
                return output;
            }

            output.Configured = true;
            output.Response = $"Authentication certificate with name '{currentAuthenticationCertificateName}' is configured";
            return output;
        }

        /// <summary>
        /// Both values empty means credentials were not requested (null). Exactly one empty gives a
        /// failure. Only a complete pair is stored.
        /// </summary>
        private ParseResultContract ParseCredentials(string username, string password)
        {
            bool emptyUsername = string.IsNullOrEmpty(username);
            bool emptyPassword = string.IsNullOrEmpty(password);

            if (emptyUsername && emptyPassword)
            {
                Log.Debug("Username and password missing");
                return null;
            }

            if (emptyUsername || emptyPassword)
            {
                return new ParseResultContract()
                {
                    Success = false,
                    Response = "Both username and password parameter are required to set credentials"
                };
            }

            var credentials = new Client.Tokens.Credentials(username, password);
            _configuratorManager.StoreCredentials(credentials);
            return new ParseResultContract()
            {
                Success = true,
                Response = $"Credentials for username '{username}' set"
            };
        }

        /// <summary>
        /// The URL is stored exactly as given; it is only reduced to a hostname when read back or
        /// used as a certificate key.
        /// </summary>
        private ParseResultContract ParseControllerUrl(string controllerUrl)
        {
            if (string.IsNullOrEmpty(controllerUrl))
            {
                Log.Debug("Controller URL missing");
                return null;
            }

            _configuratorManager.ServiceControllerUrl = controllerUrl;
            return new ParseResultContract()
            {
                Success = true,
                Response = $"Controller URL set to '{controllerUrl}'"
            };
        }

        private ParseResultContract ParseProvider(string provider)
        {
            if (string.IsNullOrEmpty(provider))
            {
                Log.Debug("Identity provider missing");
                return null;
            }

            _configuratorManager.ServiceProvider = provider;
            return new ParseResultContract()
            {
                Success = true,
                Response = $"Identity provider set to '{provider}'"
            };
        }

        /// <summary>
        /// The checks run in order: a missing path is skipped, then a missing request URL or a
        /// missing file fails, and only then is the certificate read.
        /// </summary>
        private ParseResultContract ParseTrustedCertificatePath(string certificatePath, string controllerUrl)
        {
            if (string.IsNullOrEmpty(certificatePath))
            {
                Log.Debug("Certificate path missing");
                return null;
            }

            // A certificate path sent without a controller URL in the same request fails, even if
            // a URL is already stored.
            if (string.IsNullOrEmpty(controllerUrl))
            {
                return new ParseResultContract()
                {
                    Success = false,
                    Response = "A valid Controller URL is required before configuring trusted certificate"
                };
            }

            if (!File.Exists(certificatePath))
            {
                return new ParseResultContract()
                {
                    Success = false,
                    Response = $"Could not locate certificate for path '{certificatePath}'"
                };
            }

            try
            {
                var hostname = GetHostname(controllerUrl);
                // The file is loaded, and its RawData (the DER-encoded certificate bytes) is
                // Base64-encoded and stored under the controller's hostname. Any exception during
                // this becomes a failure result carrying its message.
                var certificate = new X509Certificate2(X509Certificate.CreateFromCertFile(certificatePath));
                var base64Certificate = Convert.ToBase64String(certificate.RawData);
                _configuratorManager.StoreCaCert(hostname, base64Certificate);

                return new ParseResultContract()
                {
                    Success = true,
                    Response = $"CA certificate for URL '{hostname}' set"
                };
            }
            catch (Exception e)
            {
                return new ParseResultContract()
                {
                    Success = false,
                    Response = $"Unable to set CA certificate, reason: '{e.Message}'"
                };
            }
        }

        /// <summary>
        /// Returns null when NormalizedControllerUrl yields null; callers treat null or empty as
        /// "not configured".
        /// </summary>
        private static string GetHostname(string controllerUrl)
        {
            var normalizedUrl = UrlFormatter.NormalizedControllerUrl(controllerUrl);
            return normalizedUrl?.Host;
        }

        /// <summary>
        /// A missing path is skipped and a missing file fails before the manager is called.
        /// </summary>
        private ParseResultContract ParseAuthenticationCertificate(string authenticationCertificatePath, string authenticationCertificatePassword)
        {
            if (string.IsNullOrEmpty(authenticationCertificatePath))
            {
                Log.Debug("Authentication certificate path missing");
                return null;
            }

            if (!File.Exists(authenticationCertificatePath))
            {
                return new ParseResultContract()
                {
                    Success = false,
                    Response = $"Could not locate certificate for path '{authenticationCertificatePath}'"
                };
            }

            try
            {
                // The certificate name is recorded only after StoreAuthenticationCert returns, so
                // a store that throws leaves the previous name in place.
                var authenticationCertificateName = _configuratorManager.StoreAuthenticationCert(authenticationCertificatePath, authenticationCertificatePassword);

                _configuratorManager.ServiceAuthenticationCertificateName = authenticationCertificateName;

                return new ParseResultContract()
                {
                    Success = true,
                    Response = $"Authentication certificate set to '{authenticationCertificateName}'"
                };
            }
            catch (CryptographicException e)
            {
                // Only CryptographicException is turned into a failure result; other exception
                // types propagate out of ParseConfigureParams.
                return new ParseResultContract()
                {
                    Success = false,
                    Response = e.Message
                };
            }

        }
    }
}
