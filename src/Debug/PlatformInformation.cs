/*
 * Reports the host operating system and processor architecture, either as enum values or as text
 * taken from each value's Description attribute when it has one.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Shared.Debug
{
    public static class PlatformInformation
    {
        public static OperatingSystem DetectOs()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return OperatingSystem.Windows;
            }
            // Any platform that is neither Windows nor macOS, such as FreeBSD, is reported as
            // Linux.
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? OperatingSystem.Osx : OperatingSystem.Linux;
        }

        public static ArchitectureType DetectArchitectureType()
        {
            // Every architecture other than X86, Arm64 included, is reported as X64.
            return RuntimeInformation.OSArchitecture == Architecture.X86 ? ArchitectureType.X86 : ArchitectureType.X64;
        }

        public static string PrintOs()
        {
            return Describe(DetectOs());
        }

        public static string PrintArchitectureType()
        {
            return Describe(DetectArchitectureType());
        }

        private static string Describe(object value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }
    }
}
