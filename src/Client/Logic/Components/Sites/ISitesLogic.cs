/*
 * Sites logic that also provides client app sources. It reports a status, lists sites for a
 * tunConnect flag and synchronizes from a Sites value at the current Time.
 */
namespace Shared.Client.Logic.Components.Sites
{
    using System;
    using System.Collections.Generic;
    using ClientApps.Interfaces;
    using Types;
    using Shared.Client.Vpn;
    using Shared.Base.Types;

    public interface ISitesLogic : IClientAppSourcesProvider, IDisposable
    {
        LogicStatus Status { get; }

        List<Shared.Client.Vpn.Site> GetSites(bool tunConnect);

        void SynchronizeSites(Sites sites, Time currentTime);
    }
}
