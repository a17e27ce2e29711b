/*
 * Data contracts that serialize site entitlements for the UI. There is one object per site with
 * its connected gateway. Each entitlement carries its actions, conditions and app shortcut. Each
 * action carries hosts, ports and types as string lists. The DataMember names set the camel-case
 * keys used in the serialized form.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.App.Connection
{
	[DataContract]
	public class LiveEntitlementsInfo
	{
		[DataMember(Name="siteName")]
		public string SiteName { get; set; }

		[DataMember(Name="connectedGateway")]
		public string ConnectedGateway { get; set; }

		/// <summary>
		/// One entry per entitlement of the site.
		/// </summary>
		[DataMember(Name="entitlements")]
		public List<LiveEntitlementEntryContract> Entitlements { get; set; }
	}
	[DataContract]
	public class LiveEntitlementEntryContract
	{
		[DataMember(Name = "displayName")]
		public string DisplayName { get; set; }

		[DataMember(Name = "actions")]
		public List<LiveEntitlementActionContract> Actions { get; set; }

		[DataMember(Name = "conditions")]
		public List<string> Conditions { get; set; }

		[DataMember(Name = "appShortcut")]
		public AppShortcutContract AppShortcut { get; set; }
	}

	[DataContract]
	public class LiveEntitlementActionContract
	{
		[DataMember(Name = "action")]
		public string Action { get; set; }

		[DataMember(Name = "subtype")]
		public string Subtype { get; set; }

		[DataMember(Name = "hosts")]
		public List<string> Hosts { get; set; }

		[DataMember(Name = "ports")]
		public List<string> Ports { get; set; }

		[DataMember(Name = "types")]
		public List<string> Types { get; set; }
	}
}
