using System.Diagnostics;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MM2KLauncher.Core;

/// <summary>Finds NBA 2K27 and tells which build it is and whether it runs.</summary>
public static class GameLocator
{
    const string Exe = "nba2k27.exe";

    public static bool IsGameFolder(string dir) => File.Exists(Path.Combine(dir, Exe));

    /// <summary>NBA 2K27 in one of Steam's libraries; null where Steam isn't installed.</summary>
    public static string? Find() =>
        OperatingSystem.IsWindows() && Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is string steam
            ? Find(steam) : null;

    public static string? Find(string steamDir)
    {
        var vdf = Path.Combine(steamDir, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdf)) return null;
        // The libraries are the "path" entries; the file escapes backslashes.
        return Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"")
            .Select(m => Path.Combine(m.Groups[1].Value.Replace(@"\\", @"\"), "steamapps", "common", "NBA 2K27"))
            .FirstOrDefault(IsGameFolder);
    }

    /// <summary>The build that manifests list: the PE header's TimeDateStamp of the game's exe, in hex.</summary>
    public static string? Build(string game)
    {
        try
        {
            using var reader = new PEReader(File.OpenRead(Path.Combine(game, Exe)));
            return reader.PEHeaders.CoffHeader.TimeDateStamp.ToString("X8");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or BadImageFormatException) { return null; }
    }

    public static bool IsRunning(string game)
    {
        var exe = Path.GetFullPath(Path.Combine(game, Exe));
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)))
            using (process)
            {
                try { if (string.Equals(process.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase)) return true; }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
            }
        return false;
    }
}
