// Stand-in for the vendor's Zennorio.Utils library (not in this repository):
// only the members that Zennorio.Updater2 calls, read from the machine that runs them.
using System;
using System.IO;
using System.Linq;

namespace Zennorio.Utils
{
    public static class ZennorioUtils
    {
        public static string TryGetSystemUUID()
        {
            try
            {
                return File.ReadAllText("/etc/machine-id").Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string TryGetOSFriendlyVersion()
        {
            try
            {
                var line = File.ReadLines("/etc/os-release").FirstOrDefault(l => l.StartsWith("PRETTY_NAME=", StringComparison.Ordinal));
                return line?.Substring("PRETTY_NAME=".Length).Trim('"') ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static int TryGetOsBuildNumber()
        {
            return Math.Max(0, Environment.OSVersion.Version.Build);
        }

        public static int TryGetOsBuildNumberUbr()
        {
            return Math.Max(0, Environment.OSVersion.Version.Revision);
        }
    }
}
