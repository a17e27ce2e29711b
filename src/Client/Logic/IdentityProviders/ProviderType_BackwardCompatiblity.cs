using System;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Provider kind of older stored providers; only used to read them back.
    /// </summary>
    [Serializable]
    public enum ProviderType_BackwardCompatiblity
    {
        Credentials,
        Saml,
        Certificate
    }
}
