/*
 * Holds the client's startup options and formats them for logging.
 */
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Profiling;

namespace Shared.Client.App
{
	public class AppSettings
	{
		public bool AutoStart { get; set; }
		public ClientProfile Profile { get; set; }
		public ClientType ClientType { get; set; }
		public override string ToString()
		{
			// Expects Profile to be set, since its DisplayName is read directly.
			return $"AutoStart: {AutoStart}, ProfileName: {Profile.DisplayName}, ClientType: {ClientType}";
		}
	}
}
