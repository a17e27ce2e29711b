/*
 * Extension predicates that group ConnectionStatus values. IsLoggedIn also counts Connecting,
 * NoneConnected and PartiallyConnected, IsDisconnected covers Disconnected and Disconnecting, and
 * IsIdle matches only Idle.
 */
namespace Shared.Client.Logic.Components.Ui
{
	public static class ConnectionStatusExtensions
	{
		public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
		{
			return connectionStatus == ConnectionStatus.Connected
			       || connectionStatus == ConnectionStatus.Connecting
			       || connectionStatus == ConnectionStatus.NoneConnected
			       || connectionStatus == ConnectionStatus.PartiallyConnected;
		}

		public static bool IsDisconnected(this ConnectionStatus connectionStatus)
		{
			return connectionStatus == ConnectionStatus.Disconnected
			       || connectionStatus == ConnectionStatus.Disconnecting;
		}

		public static bool IsIdle(this ConnectionStatus connectionStatus)
		{
			return connectionStatus == ConnectionStatus.Idle;
		}
	}
}
