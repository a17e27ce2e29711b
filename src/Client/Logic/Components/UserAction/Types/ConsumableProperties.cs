namespace Shared.Client.Logic.Components.UserAction.Types
{
	/// <summary>
	/// Additional parameter together with a IConsumable that changes how
	/// the IConsumable is handled. This data can not originate from the realm,
	/// but can be set by code.
	/// </summary>
	public class ConsumableProperties
	{
		/// <summary>
		/// Set by code only, together with a consumable. It never comes from the realm.
		/// </summary>
		public bool ShowFullscreen { get; set; }
		public string DisplayName { get; set; }
	}
}
