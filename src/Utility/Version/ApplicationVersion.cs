/*
 * Describes the running application by name and version. Current prefers the fetcher set through
 * the static VersionFetcher property, which applies process-wide. Otherwise it reads the entry
 * assembly's name and informational version. ToString joins the two with a space.
 */
using System.Reflection;

namespace Shared.Utility.Version
{
    public class ApplicationVersion
    {
        public ApplicationVersion(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; private set; }

        public string Version { get; private set; }

        public static IAppVersionFetcher VersionFetcher { get; set; }

        public override string ToString()
        {
            return Name + " " + Version;
        }

        public static ApplicationVersion Current()
        {
            if (VersionFetcher != null)
            {
                return VersionFetcher.Version();
            }

            var entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly == null)
            {
                // The entry assembly can be null, for instance when the code is hosted by
                // unmanaged code, so a fixed fallback is returned.
                return new ApplicationVersion("EvsaTix SDP Service", "0.0.0");
            }

            var versionAttribute = entryAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            // Version is null when the informational attribute is missing.
            return new ApplicationVersion(entryAssembly.GetName().Name, versionAttribute?.InformationalVersion);
        }
    }
}
