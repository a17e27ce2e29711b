/*
 * Creates provider handlers by asking the provider itself, passing the factory along so a provider
 * can call back for a specific handler.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class ProviderHandlerFactory
    {

        public ProviderHandler CreateProviderHandler(
            IActionCenterProvider actionCenterProvider, IdentityProvider provider)
        {
            return provider.CreateHandler(actionCenterProvider, this);
        }

        /// <summary>
        /// Virtual so SAML handler creation can be replaced; SamlProvider.CreateHandler calls back
        /// here.
        /// </summary>
        public virtual SamlHandler CreateSamlHandler(SamlProvider samlProvider,
            IActionCenterProvider actionCenterProvider)
        {
            return new SamlHandler(samlProvider, actionCenterProvider);
        }
    }
}
