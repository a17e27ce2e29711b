namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    using System.Collections.Generic;
    using Types;

    /// <summary>
    /// Describes one source of client apps. It has an Id, change and online flags, and a
    /// ConsumeClientApps call that returns a List.
    /// </summary>
    public interface IClientAppSourceProvider
    {
        string Id { get; }
        bool SourceChanged { get; }
        bool IsOnline { get; }

        List<ClientApp> ConsumeClientApps();
    }
}
