/*
 * Answers system-information queries from Environment, CultureInfo, helper classes and, for idle
 * time and firewall state, Linux sources: X11 through P/Invoke and a netfilter proc file. The
 * device id comes from FileSettingsManager, so it stays stable for the data folder. Each property
 * builds a fresh value on every read; nothing is cached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Version;

namespace Launcher
{
    /// <summary>
    /// System information of this machine; the device id is kept in the settings.
    /// </summary>
    public class LocalSystemInformationProvider : ISystemInformationProvider
    {
        private readonly FileSettingsManager _settings;

        public LocalSystemInformationProvider(FileSettingsManager settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// A new DeviceInfo is built on each read; reading it can create and save the device id.
        /// </summary>
        public DeviceInfo DeviceInfo => new DeviceInfo
        {
            DeviceId = _settings.DeviceId,
            MachineName = Environment.MachineName,
            Platform = PlatformInformation.PrintOs().ToLower()
        };

        public Os OsInformation
        {
            get
            {
                var description = PlatformInformation.PrintOs();
                return new Os(description, Environment.OSVersion.VersionString, Environment.OSVersion.Version.ToString(),
                    "desktop", PlatformInformation.PrintArchitectureType(), Environment.MachineName);
            }
        }

        public ComparableList MacAddresses => DeviceClaimCollector.GetMacAddresses();

        public bool IsAdmin()
        {
            return Environment.IsPrivilegedProcess;
        }

        public string GetClientVersion()
        {
            return ApplicationVersion.Current().Version;
        }

        public string GetLocale()
        {
            return CultureInfo.CurrentCulture.Name;
        }

        /// <summary>
        /// Netfilter tables are loaded when a firewall is in use.
        /// </summary>
        public bool IsFirewallEnabled()
        {
            const string tables = "/proc/net/ip_tables_names";
            // A missing file, as on systems without netfilter, gives false; a non-blank file gives
            // true.
            return File.Exists(tables) && File.ReadAllText(tables).Trim().Length > 0;
        }

        public ComparableDictionary GetCustomSystemInformation()
        {
            return new ComparableDictionary(new Dictionary<string, dynamic>());
        }

        /// <summary>
        /// Seconds since the last user input in the X session named by DISPLAY (screen saver
        /// extension); 0 where there is no X session.
        /// </summary>
        public int SystemIdleTime
        {
            get
            {
                // With no DISPLAY set, no X library call is made, so the libraries are not needed.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                {
                    return 0;
                }
                var display = XOpenDisplay(null);
                if (display == IntPtr.Zero)
                {
                    return 0;
                }
                try
                {
                    var info = new XScreenSaverInfo();
                    // A nonzero return means the screen saver extension answered; Idle is in
                    // milliseconds, so 125000 gives 125 seconds.
                    return XScreenSaverQueryInfo(display, XDefaultRootWindow(display), ref info) != 0 ? (int)(info.Idle / 1000) : 0;
                }
                finally
                {
                    // Runs even when the query throws, for example when libXss.so.1 cannot be
                    // loaded, so the display connection is always closed.
                    XCloseDisplay(display);
                }
            }
        }

        /// <summary>
        /// Field order and types must match the C XScreenSaverInfo struct; nuint stands for C
        /// unsigned long, which is 64 bits on 64-bit Linux.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct XScreenSaverInfo
        {
            public nuint Window;
            public int State;
            public int Kind;
            public nuint TilOrSince;
            public nuint Idle;
            public nuint EventMask;
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string name);

        [DllImport("libX11.so.6")]
        private static extern nuint XDefaultRootWindow(IntPtr display);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        [DllImport("libXss.so.1")]
        private static extern int XScreenSaverQueryInfo(IntPtr display, nuint drawable, ref XScreenSaverInfo info);
    }
}
