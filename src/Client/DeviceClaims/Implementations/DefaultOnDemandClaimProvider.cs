/*
 * Each check is a direct, stateless call into the file system, the process table, a console tool
 * or the registry, and every answer is read fresh on each call. Service checks run sc or systemctl
 * through ConsoleExecutor and parse the text it prints. Registry paths are split at their last
 * backslash into a key and a value name. A shared sentinel object tells a missing value apart from
 * one that exists. Exceptions from the file APIs are not caught and reach the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Win32;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Utility;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Answers device checks from this machine: files through the file system, processes through
    /// the process table, services through systemctl (sc on Windows) and registry paths on Windows
    /// (elsewhere no registry entry exists).
    /// </summary>
    public class DefaultOnDemandClaimProvider : IOnDemandClaimProvider
    {
        public long FileSize(string filePath)
        {
            // A missing file throws FileNotFoundException here rather than giving 0.
            return new FileInfo(filePath).Length;
        }

        public bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        public DateTime FileCreated(string filePath)
        {
            return File.GetCreationTimeUtc(filePath);
        }

        public DateTime FileUpdated(string filePath)
        {
            return File.GetLastWriteTimeUtc(filePath);
        }

        public string FileVersion(string filePath)
        {
            // FileVersion is null when the file carries no version resource, so callers can get
            // null rather than an empty string.
            return FileVersionInfo.GetVersionInfo(filePath).FileVersion;
        }

        public string FileSHA512(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            using (var sha512 = SHA512.Create())
            {
                // The file is streamed into the hash rather than read whole. The hex form is
                // lowercased, so a SHA-512 always gives 128 lowercase hex characters, and stored
                // checksums must be lowercase to match.
                return Convert.ToHexString(sha512.ComputeHash(stream)).ToLowerInvariant();
            }
        }

        public bool ProcessRunning(string processName)
        {
            // GetProcessesByName wants a bare name, so "notepad.exe", "notepad" and a full path to
            // notepad.exe all look up "notepad".
            var name = Path.GetFileNameWithoutExtension(processName);
            return Process.GetProcessesByName(name).Length > 0;
        }

        public ComparableList ProcessList()
        {
            // Several instances can share a name, hence Distinct. Sorting means the same set of
            // running names always yields the same order.
            return new ComparableList(Process.GetProcesses().Select(process => process.ProcessName).Distinct().OrderBy(name => name));
        }

        public bool ServiceRunning(string serviceName)
        {
            if (OperatingSystem.IsWindows())
            {
                // This is a plain substring test on the text sc prints for the service.
                return ConsoleExecutor.Execute("sc", $"query \"{serviceName}\"").Contains("RUNNING");
            }

            // systemctl prints a single word. Only an exact "active" counts, so "activating" or
            // "inactive" give false.
            return ConsoleExecutor.Execute("systemctl", $"is-active \"{serviceName}\"").Trim() == "active";
        }

        public ComparableList ServiceList()
        {
            if (OperatingSystem.IsWindows())
            {
                // Trimming also drops the carriage return of CRLF output. Only lines like
                // "SERVICE_NAME: abc" are kept, cut down to "abc".
                var services = ConsoleExecutor.Execute("sc", "query type= service state= active")
                    .Split('\n')
                    .Select(line => line.Trim())
                    .Where(line => line.StartsWith("SERVICE_NAME:", StringComparison.Ordinal))
                    .Select(line => line.Substring("SERVICE_NAME:".Length).Trim());
                return new ComparableList(services.OrderBy(name => name));
            }

            // The first space-separated token of each line is the unit, and empty lines such as
            // the trailing one are dropped. The suffix is cut, so "ssh.service" becomes "ssh",
            // matching the bare names of the Windows branch.
            var units = ConsoleExecutor.Execute("systemctl", "list-units --type=service --state=running --no-legend --plain")
                .Split('\n')
                .Select(line => line.Trim().Split(' ')[0])
                .Where(unit => unit.Length > 0)
                .Select(unit => unit.EndsWith(".service", StringComparison.Ordinal) ? unit.Substring(0, unit.Length - ".service".Length) : unit);
            return new ComparableList(units.OrderBy(name => name));
        }

        /// <summary>
        /// The path names a key ("HKEY_LOCAL_MACHINE\Software\X") or a value in it
        /// ("HKEY_LOCAL_MACHINE\Software\X\Name").
        /// </summary>
        public bool RegExists(string path)
        {
            // Off Windows no registry path exists, so the answer is false without touching the
            // registry API.
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            // GetValue gives null for a missing key and the default for a missing value.
            return Registry.GetValue(path, string.Empty, Missing) != null || ReadRegistryValue(path) != null;
        }

        public string RegQuery(string path)
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            // The result is null off Windows or when the value is missing. Any other value is
            // turned into text with ToString.
            return ReadRegistryValue(path)?.ToString();
        }

        /// <summary>
        /// This is a private object no registry read can return, passed as the default so that
        /// getting it back means "value name not found".
        /// </summary>
        private static readonly object Missing = new object();

        [SupportedOSPlatform("windows")]
        private static object ReadRegistryValue(string path)
        {
            // "HKEY_LOCAL_MACHINE\Software\X\Name" splits into the key
            // "HKEY_LOCAL_MACHINE\Software\X" and the name "Name". No backslash (-1) or a leading
            // one (0) gives null.
            var separator = path.LastIndexOf('\\');
            if (separator <= 0)
            {
                return null;
            }

            // A missing key gives null, and a missing name under an existing key gives Missing.
            // Both end as null here.
            var value = Registry.GetValue(path.Substring(0, separator), path.Substring(separator + 1), Missing);
            return value == Missing ? null : value;
        }
    }
}
