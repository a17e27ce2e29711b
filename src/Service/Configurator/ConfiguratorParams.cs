/*
 * Builds the service's connection settings from a received configuration contract, filling gaps
 * from the configurator manager. The controller URL falls back to the manager's current one. The
 * identity provider name falls back to the one parsed from that URL, so a contract carrying only
 * credentials still gets both.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Url;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Configurator
{
    public struct ConfiguratorParams
    {
        public string ControllerUrl;
        public string ProviderName;
        public string Username;
        public string Password;
        public string TrustedCaPath;
        public string AuthenticationCertificatePath;
        public string AuthenticationCertificatePassword;
        
        public static ConfiguratorParams ParseFromContract(IConfiguratorManager configuratorManager, ConfigurationContract contract)
        {
            var controllerUrl = contract.ControllerUrl ?? configuratorManager.ServiceControllerUrl;
            UrlFormatter.NormalizedControllerUrl(controllerUrl, out var validControllerUrl);

            string providerNameFromUrl = null;
            // The provider is parsed only when normalization produced a non-empty URL; otherwise
            // it stays null unless the contract sets one, which always wins.
            if (!string.IsNullOrEmpty(validControllerUrl))
            {
                providerNameFromUrl = UrlFormatter.ParseUrlConfig(validControllerUrl).IdentityProviderName;
            }

            var identityProvider = contract.IdentityProvider ?? providerNameFromUrl;

            // ControllerUrl keeps the raw value chosen above, not the normalized form, which
            // serves only to read the provider name.
            return new ConfiguratorParams
            {
                ControllerUrl = controllerUrl,
                ProviderName = identityProvider,
                Password = contract.Password,
                Username = contract.Username,
                TrustedCaPath = contract.TrustedCertificatePath,
                AuthenticationCertificatePath = contract.AuthenticationCertificatePath,
                AuthenticationCertificatePassword = contract.AuthenticationCertificatePassword
            };
        }
    }
}
