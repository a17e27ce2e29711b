using Shared.Base.Types;

namespace Shared.Client
{
    /// <summary>
    /// Timing values of the client. Unless named otherwise the values are in seconds.
    /// </summary>
    public class TimeoutSettings
    {
        /// <summary>
        /// First wait of the back-off after a failed pass; each further failure doubles it.
        /// </summary>
        public const int BackoffStartSeconds = 2;

        /// <summary>
        /// The back-off never waits longer than this.
        /// </summary>
        public const int BackoffMaxSeconds = 60;

        /// <summary>
        /// Pause of the business-logic loop between two passes, in milliseconds.
        /// </summary>
        public int LogicTimeout { get; set; } = 100;

        /// <summary>
        /// How long the "connecting" status is shown before sites that are not up count as failed.
        /// </summary>
        public int ConnectingStatusTimeout { get; set; } = 30;

        /// <summary>
        /// Connect and read timeout of the controller and gateway connections.
        /// </summary>
        public int ConnectionTimeout { get; set; } = 10;

        /// <summary>
        /// Wait for the gateways to confirm a logout before the tunnels are taken down.
        /// </summary>
        public int GatewayLogoutTimeout { get; set; } = 5;

        /// <summary>
        /// Longest run time of one device script.
        /// </summary>
        public int RunScriptTimeout { get; set; } = 60;

        /// <summary>
        /// Interval of the scheduled device-claims update.
        /// </summary>
        public int DeviceClaimsUpdateInterval { get; set; } = 300;

        /// <summary>
        /// A new back-off for retry loops: 2, 4, 8 ... seconds, at most 60.
        /// </summary>
        public static Timeout CreateBackoffTimeout()
        {
            return new TimeoutIncreasing(BackoffStartSeconds, BackoffMaxSeconds);
        }
    }
}
