/*
 * Reports the launcher's own version from its assembly metadata, dropping any '+' suffix and
 * falling back to "0.0.0", and checks it against a required minimum.
 */
using System.Reflection;

namespace MM2KLauncher.Core;

public static class AppInfo
{
    public static string Version { get; } =
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    public static bool AtLeast(string minimum)
    {
        if (string.IsNullOrWhiteSpace(minimum)) return true;
        // Text after '-' or '+' is ignored, so "1.4.0-beta" compares as 1.4.0; an unparseable
        // string becomes 0.0.
        static System.Version Parse(string v) => System.Version.TryParse(v.Split('-', '+')[0], out var result) ? result : new(0, 0);
        return Parse(Version) >= Parse(minimum);
    }
}
