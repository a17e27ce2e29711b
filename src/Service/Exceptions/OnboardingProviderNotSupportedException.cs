/*
 * A narrower ProviderNotSupportedException; catching the base type also catches it.
 */
namespace Shared.Service.Exceptions
{
    public class OnboardingProviderNotSupportedException : ProviderNotSupportedException
    {
        public OnboardingProviderNotSupportedException(string message) : base(message)
        {
        }
    }
}
