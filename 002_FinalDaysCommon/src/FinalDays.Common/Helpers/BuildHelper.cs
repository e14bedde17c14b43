using System;
using System.Reflection;

namespace FinalDays.Common.Helpers
{
    /// <summary>
    /// The version and build name of the running program, read from the entry assembly (or this one when there is
    /// no managed entry assembly).
    /// </summary>
    public static class BuildHelper
    {
        private const string BuildNameMetadataKey = "BuildName";

        private static readonly Assembly VersionAssembly = Assembly.GetEntryAssembly() ?? typeof(BuildHelper).Assembly;
        private static readonly Version ProgramVersion = ReadVersion();

        /// <summary>
        /// A label for special builds (e.g. "BETA"), from the assembly metadata "BuildName"; empty for normal builds.
        /// </summary>
        public static string BuildName { get; } = ReadBuildName();

        /// <summary>
        /// The program version, always with all four parts.
        /// </summary>
        public static Version GetVersion()
        {
            return ProgramVersion;
        }

        /// <summary>
        /// The version as shown to players, e.g. "v1.2.0" or "v1.2.0.3".
        /// </summary>
        public static string GetDisplayVersion()
        {
            string result = $"v{ProgramVersion.Major}.{ProgramVersion.Minor}.{ProgramVersion.Build}";
            if (ProgramVersion.Revision > 0)
            {
                result += $".{ProgramVersion.Revision}";
            }
            return result;
        }

        private static Version ReadVersion()
        {
            Version version = VersionAssembly.GetName().Version ?? new Version(0, 0, 0, 0);
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }

        private static string ReadBuildName()
        {
            foreach (AssemblyMetadataAttribute attribute in VersionAssembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                if (attribute.Key == BuildNameMetadataKey)
                {
                    return attribute.Value ?? string.Empty;
                }
            }
            return string.Empty;
        }
    }
}
