/*
 * Three distinct values, 0 to 2. Down is a second name for Disconnected, so SiteState.Down ==
 * SiteState.Disconnected is true.
 */
namespace Shared.Client.Logic.Components.Sites.Types
{
    public enum SiteState
    {
        Disconnected,
        Connected,
        Up,
        Down = Disconnected
    }
}
