/*
 * Immutable view of one site's routing, gateway and version data, built by TokenParser from a site
 * entry in the authorization response.
 */
using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Client.Tokens
{
	public struct SiteInfo
	{
		/// <summary>
		/// The lists are kept as the same references the caller passes, so later changes to them
		/// show through this struct.
		/// </summary>
		public SiteInfo(string name, string id, int tokenVersion, int apiVersion, List<string> routes, List<string> excludedRoutes, List<GatewayInfo> gateways, string spaKey, bool entitlementBasedRouting)
		{
			Name = name;
			Id = id;
			TokenVersion = tokenVersion;
			ApiVersion = apiVersion;
			Routes = routes;
			ExcludedRoutes = excludedRoutes;
			Gateways = gateways;
			SpaKey = spaKey;
			EntitlementBasedRouting = entitlementBasedRouting;
		}

		public string Name { get; }
		public string Id { get; }
		public int TokenVersion { get; }
		public int ApiVersion { get; }
		public List<string> Routes { get; }
		public List<string> ExcludedRoutes { get; }
		public List<GatewayInfo> Gateways { get; }
		public string SpaKey { get; }
		public bool EntitlementBasedRouting { get; }
		

		public override string ToString()
		{
			// Gateways and SpaKey are left out of this text.
			return $"Name: {Name}, Id: {Id}, TokenVersion: {TokenVersion}, ApiVersion: {ApiVersion}, Routes: {Routes.ToArrayString()}, ExcludedRoutes: {ExcludedRoutes.ToArrayString()}, EntitlementBasedRouting: {EntitlementBasedRouting}";
		}
	}
}
