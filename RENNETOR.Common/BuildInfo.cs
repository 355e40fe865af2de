/*
 * Reads build metadata from the assembly's informational and file version attributes, and falls
 * back to "unknown" when an attribute is absent.
 */
using System.Reflection;

namespace RENNETOR.Common
{
    public static class BuildInfo
    {
        public static string? CommitHash
        {
            get
            {
                // With no '+', as with the "unknown" fallback, there is no commit part, so the
                // result is null; "1.4.0+ab12" yields "ab12".
                if (!Version.Contains('+'))
                {
                    return null;
                }

                return Version.Split('+')[1];
            }
        }

        public static string Version { get; } = typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
        public static string FileVersion { get; } = typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "unknown";
    }
}
