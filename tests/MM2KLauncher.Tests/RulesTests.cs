/*
 * Checks the path, manifest, Steam-library and build rules directly, with no server, using
 * throwaway folders. TempDir, also used by JobsTests, makes a fresh "mm2k-" folder under the
 * system temp folder and deletes it with all its contents on Dispose.
 */
using System.Text;
using MM2KLauncher.Core;

namespace MM2KLauncher.Tests;

// The rules the jobs rest on: which paths a release may name, which manifests are read, where the game is.
public class RulesTests
{
    [Fact]
    public void SafePathRefusesWhatCouldEscapeOrReplaceTheGame()
    {
        // The refused paths are empty, climbing, empty or "." segments, backslashes, drive roots,
        // segments ending in a space or dot, the game exe in another case,
        // start_protected_game.exe, the launcher's state, and the launcher's own .mm2k-part and
        // .mm2k-new suffixes.
        foreach (var path in new[] { "", "../x", "a/../../x", "a//b", "./a", "a\\b", "C:/x", "a /b", "a./b",
                     "NBA2K27.exe", "start_protected_game.exe", "MM2KHook/launcher/state.json", "x.mm2k-part", "x.mm2k-new" })
            Assert.Throws<LauncherException>(() => SafePath.Check(path));
        Assert.Equal("MM2KHook/mod/ss.big", SafePath.Check("MM2KHook/mod/ss.big"));
        // "/games/nba-other" starts with the same text as "/games/nba", so Resolve must compare
        // whole folders and not prefixes.
        Assert.Throws<LauncherException>(() => SafePath.Resolve("/games/nba", "../nba-other/x"));
    }

    static byte[] Manifest(int format, string path) => Encoding.UTF8.GetBytes($$"""
        {"format": {{format}}, "release": "1.0", "sequence": 1, "game": {"builds": ["ab"]},
         "files": [{"path": "{{path}}", "size": 1, "sha256": "00", "chunks": [["00", 1, 1]]}]}
        """);

    [Fact]
    public void ManifestParseRefusesOtherFormatsAndUnsafePaths()
    {
        // Builds come back upper-cased, "ab" as "AB", the form Build's X8 hex gives.
        Assert.Equal(["AB"], Core.Manifest.Parse("id", Manifest(1, "a/b")).GameBuilds);
        Assert.Contains("newer launcher", Assert.Throws<LauncherException>(() => Core.Manifest.Parse("id", Manifest(2, "a/b"))).Message);
        Assert.Throws<LauncherException>(() => Core.Manifest.Parse("id", Manifest(1, "../a")));
    }

    [Fact]
    public void FindLooksThroughEverySteamLibrary()
    {
        using var temp = new TempDir();
        var steam = Directory.CreateDirectory(Path.Combine(temp.Path, "Steam")).FullName;
        var library = Path.Combine(temp.Path, "Library 2");
        var game = Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", "NBA 2K27")).FullName;
        File.WriteAllText(Path.Combine(game, "nba2k27.exe"), "");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        Assert.Null(GameLocator.Find(steam));
        // The paths are escaped as Steam writes them; the first library has no game, so Find has
        // to go on to the second.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), $$"""
            "libraryfolders"
            {
                "0" { "path" "{{steam.Replace(@"\", @"\\")}}" }
                "1" { "path" "{{library.Replace(@"\", @"\\")}}" }
            }
            """);
        Assert.Equal(game, GameLocator.Find(steam));
    }

    [Fact]
    public void BuildIsTheExeTimestampOrNull()
    {
        using var temp = new TempDir();
        var exe = Path.Combine(temp.Path, "nba2k27.exe");
        File.Copy(typeof(GameLocator).Assembly.Location, exe);
        // The DOS header's 0x3C field gives the PE offset, and skipping the 4-byte signature and
        // the 2-byte Machine and section-count fields lands on TimeDateStamp at +8.
        var stamp = BitConverter.ToUInt32(File.ReadAllBytes(exe), BitConverter.ToInt32(File.ReadAllBytes(exe), 0x3C) + 8);
        Assert.Equal(stamp.ToString("X8"), GameLocator.Build(temp.Path));
        // A text file is not a PE image, so Build gives null.
        File.WriteAllText(exe, "not a program");
        Assert.Null(GameLocator.Build(temp.Path));
    }
}

sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("mm2k-").FullName;
    public void Dispose() => Directory.Delete(Path, recursive: true);
}
