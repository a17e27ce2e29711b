using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Utility;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Opens an app address with the desktop's default handler (usually the browser).
    /// </summary>
    public class DesktopShortcutHandler : IShortcutHandler
    {
        public void HandleUrl(string url)
        {
            ProcessExecution.OpenUrl(url);
        }
    }
}
