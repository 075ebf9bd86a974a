namespace MM2KLauncher.Core;

/// <summary>Paths in a release manifest are data from the network. Every one of them is checked before
/// anything is written: they must stay inside the game folder, and they must not be the game, its launcher,
/// or this launcher's own files.</summary>
public static class SafePath
{
    /// <summary>
    /// Matched against the lowercased whole path, so entries must stay lowercase and only match at
    /// the game folder's top level.
    /// </summary>
    static readonly string[] Forbidden = ["nba2k27.exe", "start_protected_game.exe"];

    /// <summary>Relative paths inside MM2KHook/launcher are owned by this launcher binary. A release
    /// must never be able to overwrite the copy of itself that is currently running.</summary>
    private const string OwnedDirectory = "MM2KHook/launcher/";

    public static string Check(string path)
    {
        var parts = path.Split('/');
        // Windows strips trailing spaces and dots, so "nba2k27.exe." would otherwise reach the
        // game binary; a colon could name a drive root or an alternate stream.
        if (path.Length == 0 || path.Length > 400 || path.Contains('\\') || path.Contains(':')
            || parts.Any(p => p is "" or "." or ".." || p.EndsWith(' ') || p.EndsWith('.'))
            || Array.Exists(Forbidden, f => string.Equals(f, path.ToLowerInvariant(), StringComparison.Ordinal))
            || path.StartsWith(OwnedDirectory, StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".mm2k-part", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".mm2k-new", StringComparison.OrdinalIgnoreCase))
        {
            throw new LauncherException($"The release lists an unsafe path ({path}); it was not installed.");
        }
        return path;
    }

    public static string Resolve(string gameDir, string path)
    {
        var full = Path.GetFullPath(Path.Combine(gameDir, path.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling like "C:\Game2" from passing as inside "C:\Game".
        var root = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new LauncherException($"The release lists a path outside the game folder ({path}).");
        return full;
    }
}
