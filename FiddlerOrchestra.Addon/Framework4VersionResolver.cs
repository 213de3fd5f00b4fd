using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace FiddlerOrchestra.Addon
{
    /// <summary>
    /// Ordered from oldest to newest, so versions compare with &lt; and &gt;.
    /// </summary>
    internal enum FrameworkVersion
    {
        OlderThan452,
        Framework452To460,
        Framework461,
        Framework462,
        Framework47,
        Framework471,
        Framework472,
        Framework48
    }

    internal static class Framework4VersionResolver
    {
        // The documented minimum release number and version of each FrameworkVersion from
        // Framework452To460 on (4.6, release 393295, is still Framework452To460).
        private static readonly int[] MinimumReleases = { 379893, 394254, 394802, 460798, 461308, 461808, 528040 };

        private static readonly Version[] MinimumVersions =
        {
            new Version(4, 5, 2), new Version(4, 6, 1), new Version(4, 6, 2), new Version(4, 7), new Version(4, 7, 1), new Version(4, 7, 2), new Version(4, 8)
        };

        /// <summary>
        /// Uses the framework's release number in the registry where it exists. Elsewhere (Mono)
        /// it takes the highest "&lt;version&gt;-api" reference folder beside the runtime's
        /// library folder, one per framework version the runtime implements.
        /// </summary>
        internal static FrameworkVersion GetInstalledFramework4Version()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                if (key?.GetValue("Release") is int release)
                {
                    return FromRelease(release);
                }
            }

            var libraries = Directory.GetParent(Path.GetDirectoryName(typeof(object).Assembly.Location));
            var highest = libraries.GetDirectories("*-api")
                .Select(folder => Version.TryParse(folder.Name.Substring(0, folder.Name.Length - 4), out var version) ? version : null)
                .Max();

            return highest == null ? FrameworkVersion.OlderThan452 : FromVersion(highest);
        }

        internal static FrameworkVersion FromRelease(int release)
        {
            return (FrameworkVersion)MinimumReleases.Count(minimum => release >= minimum);
        }

        internal static FrameworkVersion FromVersion(Version version)
        {
            return (FrameworkVersion)MinimumVersions.Count(minimum => version >= minimum);
        }
    }
}
