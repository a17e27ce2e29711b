/*
 * Tun driver logic pumped by Process with the current Time. It exposes the current
 * LiveTunServiceContract settings and raises OnTunDriverSettingsChanged with a settings contract.
 * Callers can reinitialize its connections and dispose it.
 */
namespace Shared.Client.Logic.Components.TunDriver
{
    using System;
    using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
    using Shared.Base.Types;

    public delegate void OnTunDriverSettingsChangedDelegate(LiveTunServiceContract tunDriverSettings);
    
    /// <summary>
    /// Disconnected is 0, so it is the default status.
    /// </summary>
    public enum TunDriverCommunicationStatus
    {
        Disconnected,
        Connected
    }

    public interface ITunDriverLogic: IDisposable
    {
        event OnTunDriverSettingsChangedDelegate OnTunDriverSettingsChanged;

        LiveTunServiceContract TunSettings { get; }

        LogicStatus Status { get; }

        void Process(Time currentTime);

        void ReinitializeConnections();
    }
}
