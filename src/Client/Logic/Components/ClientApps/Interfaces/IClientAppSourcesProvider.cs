/*
 * Exposes a sequence of client app sources; ISitesLogic extends this contract.
 */
namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    using System.Collections.Generic;

    public interface IClientAppSourcesProvider
    {
        IEnumerable<IClientAppSourceProvider> ClientAppSourceProviders { get; }
    }
}
