/*
 * Handles a shortcut given as a URL string.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public interface IShortcutHandler
    {
        void HandleUrl(string url);
    }
}
