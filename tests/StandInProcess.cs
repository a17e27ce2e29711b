/*
 * Launches a stub program under `dotnet`, passing it the path of a temporary JSON config file. It
 * then reads the stub's standard output line by line until the line "ready", collecting one
 * address per line into a map. After that, a background thread keeps draining standard output,
 * while standard error is drained by an event handler, both into a log guarded by a lock. The
 * constructor throws if the stub's output ends before "ready". Dispose kills the process tree and
 * deletes the config file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Starts a stand-in program of stubs/ (built by .ci/run) with a JSON file written from the test,
    /// and reads the addresses it prints before "ready".
    /// </summary>
    public sealed class StandInProcess : IDisposable
    {
        public readonly Dictionary<string, string> Addresses = new Dictionary<string, string>();
        /// <summary>
        /// Appended from the stderr handler and the reader thread, so reads should go through
        /// Log(), which takes the same lock.
        /// </summary>
        public readonly StringBuilder Output = new StringBuilder();
        private readonly Process _process;
        /// <summary>
        /// GetTempFileName creates the empty file right away; Dispose deletes it.
        /// </summary>
        private readonly string _configFile = Path.GetTempFileName();

        public StandInProcess(string name, string configJson)
        {
            File.WriteAllText(_configFile, configJson);
            // Expects the stub already built as a Debug net10.0 output under the repository's
            // stubs folder.
            var dll = Path.Combine(RepositoryRoot(), "stubs", name, "bin", "Debug", "net10.0", name + ".dll");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(dll);
            start.ArgumentList.Add(_configFile);
            _process = Process.Start(start);
            _process.ErrorDataReceived += (s, e) => Log(e.Data);
            _process.BeginErrorReadLine();
            string line;
            // The "ready" line ends the loop without being logged or parsed; a null means standard
            // output closed.
            while ((line = _process.StandardOutput.ReadLine()) != null && line != "ready")
            {
                Log(line);
                var parts = line.Split(' ');
                // A line with fewer words than the pattern needs throws IndexOutOfRangeException
                // here.
                Addresses[parts[0] == "gateway" ? parts[1] : parts[0]] = parts[0] == "gateway" ? parts[2] : parts[1];
            }
            if (line == null)
            {
                // The message carries everything logged so far, including stderr, to show why the
                // stub stopped.
                throw new InvalidOperationException($"{name} ended before it was ready: {Output}");
            }
            // The rest of the output is read on a thread (the stream was read synchronously above).
            new System.Threading.Thread(() =>
            {
                string rest;
                while ((rest = _process.StandardOutput.ReadLine()) != null)
                {
                    Log(rest);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Everything the program printed so far.
        /// </summary>
        public string Log()
        {
            lock (Output)
            {
                return Output.ToString();
            }
        }

        private void Log(string line)
        {
            lock (Output)
            {
                Output.AppendLine(line);
            }
        }

        /// <summary>
        /// REPO_ROOT wins when set; otherwise the search walks up from the test binaries' folder to
        /// the first ancestor holding a stubs folder.
        /// </summary>
        public static string RepositoryRoot()
        {
            var root = Environment.GetEnvironmentVariable("REPO_ROOT");
            if (root != null)
            {
                return root;
            }
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                // Kill(true) ends the whole process tree, then waits up to 5 seconds for the exit.
                _process.Kill(true);
                _process.WaitForExit(5000);
            }
            File.Delete(_configFile);
        }
    }
}
