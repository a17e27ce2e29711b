/*
 * Opens a URL with the operating system's default handler by letting the shell pick the program. A
 * Win32Exception from the start is logged and rethrown as an ErrorMessageException carrying a
 * display message; other exceptions pass through.
 */
using System.ComponentModel;
using System.Diagnostics;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Utility
{
    public static class ProcessExecution
    {
        public static void OpenUrl(string url)
        {
            try
            {
                var psi = new ProcessStartInfo() {FileName = url, UseShellExecute = true};
                Process.Start(psi);
            }
            catch(Win32Exception e)
            {
                Log.Error($"Something went wrong when launching URL '{url}' with message '{e.Message}'");
                throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart, false);
            }
        }
    }
}
