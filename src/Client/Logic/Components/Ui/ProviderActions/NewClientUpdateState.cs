/*
 * String constants for the update states. The values are lowercase and show-link is hyphenated, so
 * comparisons must use these exact strings.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public static class NewClientUpdateState
    {
        public const string Informed = "informed";
        public const string Confirmed = "confirmed";
        public const string ShowLink = "show-link";
    }
}
