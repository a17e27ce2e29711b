/*
 * Runs external commands and returns their standard output. Execute starts the program directly
 * and reads its output until the stream closes; ExecuteShell passes a command line to /bin/sh -c,
 * or to cmd.exe /C on Windows.
 */
using System;
using System.Diagnostics;
using Shared.Debug;

namespace Shared.Utility
{
    public static class ConsoleExecutor
    {
        public static string Execute(string shellExecutor, string arguments)
        {
            var info = new ProcessStartInfo(shellExecutor, arguments)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = new Process { StartInfo = info })
            {
                process.Start();
                // ReadToEnd returns only when the child closes its output; trailing newline
                // characters are then trimmed, so "ok\r\n" becomes "ok" on Windows.
                return process.StandardOutput.ReadToEnd().TrimEnd(Environment.NewLine.ToCharArray());
            }
        }

        public static string ExecuteShell(string arguments)
        {
            var executor = "/bin/sh";
            var argument = "-c";
            if (PlatformInformation.DetectOs() == Shared.Debug.OperatingSystem.Windows)
            {
                executor = "cmd.exe";
                argument = "/C";
            }

            // Example: ExecuteShell("ls -l") on Linux runs /bin/sh with the arguments -c "ls -l".
            return Execute(executor, argument + " \"" + arguments + "\"");
        }
    }
}
