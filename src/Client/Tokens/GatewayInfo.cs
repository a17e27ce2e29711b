/*
 * Mutable description of one gateway of a site, filled by TokenParser from the site's gateway
 * list.
 */
using System;

namespace Shared.Client.Tokens
{
	public class GatewayInfo
	{
		public string Name { get; set; }
		public Uri ControlChannelUrl { get; set; }
		public string VpndUrl { get; set; }
		public ConnectionHandshake VpnProtocol { get; set; }
		public int Weight { get; set; }

		public override string ToString()
		{
			// Name is printed under the label Id.
			return $"Id: {Name}, ControlChannelUrl: {ControlChannelUrl}, VpndUrl: {VpndUrl}, VpnProtocol: {VpnProtocol}, Weight: {Weight}";
		}
	}
}
