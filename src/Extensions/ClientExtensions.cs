/*
 * Looks up an identity provider in a list by name, returning the first match or the default value
 * when none matches.
 */
using System.Collections.Generic;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Extensions
{
    public static class ClientExtensions
    {
        public static IdentityProvider GetProviderFromName(this List<IdentityProvider> providers, string providerName)
        {
            return providers.Find(provider => provider.Name == providerName);
        }

        public static IdentityProvider GetProviderFromAnyName(this List<IdentityProvider> providers, string providerName)
        {
            // Each element is tested on both fields, so an earlier element whose DisplayName
            // matches wins over a later one whose Name matches.
            return providers.Find(provider => provider.Name == providerName || provider.DisplayName == providerName);
        }
    }
}
