using Shared.Client.App;
using Shared.Client.Logic;

namespace Launcher
{
    /// <summary>
    /// The headless mode: the logic signs in with what the settings and secure storage hold; there
    /// is no UI and nothing to install at start-up.
    /// </summary>
    public class HeadlessClientApp : HeadlessApp
    {
        public HeadlessClientApp(LogicFactory logicFactory) : base(logicFactory)
        {
        }
    }
}
