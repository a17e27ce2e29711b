/*
 * Base for onboarding login steps: it overrides ServiceResponse to throw
 * OnboardingProviderNotSupportedException, so unless a subclass overrides it again, both
 * PlapResponse and ServiceResponse throw for onboarding actions.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class OnboardingLoginAction<TContract> : LoginAction<TContract> where TContract : LiveLoginContract
    {
        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            throw new OnboardingProviderNotSupportedException("On-boarding with two-factor authentication is not supported");
        }
    }
}
