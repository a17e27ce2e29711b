/*
 * Platform tools that always report the client should be running.
 */
using Shared.Client.App.Interfaces;

namespace Shared.Client.App.Interfaces
{
    public class NullPlatformTools : IPlatformTools
    {
        public bool ShouldIBeRunning => true;
    }
}
