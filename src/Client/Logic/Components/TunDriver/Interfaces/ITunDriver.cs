/*
 * Declares the tun driver itself. It connects, closes and un-deploys, and accepts site configs, a
 * log level and a FIPS mode switch. Through events it reports site status with tunnel addresses,
 * errors and connection changes, and it exposes OutOfSync and Connected flags. Control channel
 * traffic goes through ITunDriverControlChannelCommunication: messages go out as contracts and
 * come back per site as untyped objects or as error notices.
 */
namespace Shared.Client.Logic.Components.TunDriver.Interfaces
{
    using System;
    using System.Collections.Generic;
    using Debug;
    using Gateway.Types;
    using Sites.Types;
    using TunDriver.Contracts;
    using Provider.Interfaces;

    /// <summary>
    /// message is typed as object, so a receiver must cast it to the contract it expects.
    /// </summary>
    public delegate void OnControlChannelMessageReceivedDelegate(string siteId, object message);
    public delegate void OnControlChannelErrorReceivedDelegate(string siteId);

    /// <summary>
    /// Carries the whole Sites state plus tunIp4 and tunIp6 address strings.
    /// </summary>
    public delegate void OnSiteStatusChangedDelegate(Sites sites, string tunIp4, string tunIp6);

    /// <summary>
    /// Pairs a TunDriverError code with a free-text message.
    /// </summary>
    public delegate void OnErrorDelegate(TunDriverError code, string message);

    public delegate void OnConnectionChangedDelegate(bool connected);

    public delegate void OnCommunicationStatusChangedDelegate(TunDriverCommunicationStatus status);

    public interface ITunDriver : IDisposable, ITunDriverControlChannelCommunication
    {
        event OnSiteStatusChangedDelegate OnSiteStatusChanged;
        event OnErrorDelegate OnError;
        event OnConnectionChangedDelegate OnConnectionChanged;
        
        bool OutOfSync { get; }
        bool Connected { get; }
        
        string DriverName { get; }

        void Connect();
        void Close();
        void UnDeploy();
        void SynchronizeSiteConfig(SiteConfig siteConfig);
        void SetLogLevel(LogLevel logLevel);
        void EnableFIPSMode();
        /// <summary>
        /// Reports several disconnected gateways in a single call as a List.
        /// </summary>
        void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites);
    }

    /// <summary>
    /// Split out so that control channel messaging can be used without the rest of ITunDriver.
    /// </summary>
    public interface ITunDriverControlChannelCommunication
    {
        event OnControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        event OnControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        void SendControlChannelMessage(TunDriverControlChannelMessageContract contract);
    }
}
