/*
 * Each test gets its own temporary folder holding a content folder and a game folder whose
 * nba2k27.exe is a copy of a real .NET assembly, so GameLocator.Build reads a genuine PE timestamp
 * as the game's build. Releases are published into that content folder with Publisher, a Server on
 * a free loopback port serves it, and a Session built on _config checks, installs, repairs or
 * uninstalls against it. The constructor and Dispose run around every test, so no published
 * release, invite file or game file carries over from one test to the next.
 */
using System.Security.Cryptography;
using MM2KLauncher.Core;
using MM2KLauncher.UpdateService;
using Velopack.Logging;

namespace MM2KLauncher.Tests;

// Each launcher job end to end through Session, as the window joins it, against the stand-in update service.
public sealed class JobsTests : IDisposable
{
    const int MiB = 1024 * 1024;
    /// <summary>
    /// 1.5 MiB against the 1 MiB pieces Publisher cuts, so the hook spans one full piece and one
    /// half piece.
    /// </summary>
    static readonly byte[] Hook = RandomNumberGenerator.GetBytes(3 * MiB / 2);
    /// <summary>
    /// Each file has a role: the hook is big enough to be split, roster.txt overwrites a file the
    /// player already has, settings.ini is published as a config, and old.txt is dropped by release
    /// 2.
    /// </summary>
    static readonly Dictionary<string, byte[]> Release1 = new()
    {
        ["MM2KHook/hook.dll"] = Hook, ["mods/roster.txt"] = "roster 1"u8.ToArray(),
        ["config/settings.ini"] = "speed=1"u8.ToArray(), ["old.txt"] = "old"u8.ToArray(),
    };

    readonly TempDir _temp = new();
    readonly string _content, _game, _build;
    readonly Server _server;
    readonly Config _config;

    public JobsTests()
    {
        _content = Path.Combine(_temp.Path, "content");
        _game = Directory.CreateDirectory(Path.Combine(_temp.Path, "game")).FullName;
        // A valid PE file is needed here, because Build returns null for anything else; _build is
        // then the build that Publish lists by default, so Check finds a matching game.
        File.Copy(typeof(Session).Assembly.Location, Path.Combine(_game, "nba2k27.exe"));
        _build = GameLocator.Build(_game)!;
        _server = new Server(_content);
        _config = new Config { ServiceUrl = _server.Url, ContentUrl = _server.Url, GameDir = _game };
    }

    public void Dispose()
    {
        _server.Dispose();
        _temp.Dispose();
    }

    string Game(string path) => Path.Combine(_game, path);

    /// <summary>
    /// Writes the files into their own channel-and-sequence folder and publishes it as release
    /// "1.{sequence}" with the notes "Release {sequence}.", always marking config/settings.ini as a
    /// config.
    /// </summary>
    ChannelPointer Publish(int sequence, Dictionary<string, byte[]> files, string channel = "stable", string? build = null, string minLauncher = "")
    {
        var folder = Path.Combine(_temp.Path, $"{channel}-{sequence}");
        foreach (var (path, data) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllBytes(Path.Combine(folder, path), data);
        }
        return Publisher.Publish(folder, _content, channel, $"1.{sequence}", sequence, [build ?? _build], ["config/settings.ini"],
            minLauncher, $"Release {sequence}.");
    }

    static void AssertFiles(string game, Dictionary<string, byte[]> files)
    {
        foreach (var (path, data) in files) Assert.Equal(data, File.ReadAllBytes(Path.Combine(game, path)));
    }

    // The player's own roster, then release 1 installed over it.
    async Task<Session> Installed()
    {
        Directory.CreateDirectory(Game("mods"));
        File.WriteAllText(Game("mods/roster.txt"), "my roster");
        // The roster was written before this install, so release 1 replaces a file the player
        // made.
        Publish(1, Release1);
        var session = new Session(_config);
        var snapshot = await session.Check(default);
        Assert.Equal(Readiness.NotInstalled, snapshot.Readiness);
        Assert.Contains(Format.Bytes(snapshot.Plan!.DownloadBytes), snapshot.Message);
        await session.Install(snapshot, default);
        return session;
    }

    [Fact]
    public async Task Install()
    {
        using var session = await Installed();
        AssertFiles(_game, Release1);
        Assert.Equal(Readiness.Ready, (await session.Check(default)).Readiness);
        // The installer has to keep the player's roster.txt, because release 1 overwrote it.
        Assert.Contains("mods/roster.txt", session.Installer!.State.Backups.Keys);
    }

    [Fact]
    public async Task UpdateReusesPiecesAndKeepsAnEditedConfig()
    {
        using var session = await Installed();
        File.WriteAllText(Game("config/settings.ini"), "speed=9");
        // The new hook is the old 1.5 MiB plus 1 MiB more, cut at 0, 1 and 2 MiB: only the first
        // piece is the same as before, while the second now mixes the old last half piece with new
        // bytes.
        var release2 = new Dictionary<string, byte[]>
        {
            ["MM2KHook/hook.dll"] = [.. Hook, .. RandomNumberGenerator.GetBytes(MiB)], ["mods/roster.txt"] = Release1["mods/roster.txt"],
            ["config/settings.ini"] = "speed=2"u8.ToArray(), ["new.txt"] = "new"u8.ToArray(),
        };
        Publish(2, release2);

        var snapshot = await session.Check(default);
        Assert.Equal(Readiness.UpdateAvailable, snapshot.Readiness);
        // About 1.5 MiB of hook pieces plus a few bytes must be fetched, against roughly 2.5 MiB
        // installed; the bound holds only if the unchanged first piece is reused and not
        // downloaded.
        Assert.True(snapshot.Plan!.DownloadBytes < snapshot.Manifest!.InstalledBytes - MiB / 2);
        await session.Install(snapshot, default);

        // The edited config keeps the player's speed=9, and the release's speed=2 goes beside it
        // as .mm2k-new.
        AssertFiles(_game, new() { ["MM2KHook/hook.dll"] = release2["MM2KHook/hook.dll"], ["new.txt"] = release2["new.txt"],
            ["config/settings.ini"] = "speed=9"u8.ToArray(), ["config/settings.ini.mm2k-new"] = release2["config/settings.ini"] });
        Assert.False(File.Exists(Game("old.txt")));
        Assert.Equal(Readiness.Ready, (await session.Check(default)).Readiness);
    }

    [Fact]
    public async Task RepairFindsWhatTheQuickCheckTrusts()
    {
        using var session = await Installed();
        var hook = Game("MM2KHook/hook.dll");
        var written = File.GetLastWriteTimeUtc(hook);
        // Flipping the lowest bit of the last byte keeps the size the same, and restoring the
        // write time leaves nothing but the contents to show the change.
        File.WriteAllBytes(hook, [.. Hook[..^1], (byte)(Hook[^1] ^ 1)]);
        File.SetLastWriteTimeUtc(hook, written);

        var snapshot = await session.Check(default);
        // The quick check still reports Ready, but Repair finds exactly the one damaged file and
        // rewrites it.
        Assert.Equal(Readiness.Ready, snapshot.Readiness);
        Assert.Single((await session.Repair(snapshot, default)).ToWrite);
        Assert.Equal(Hook, File.ReadAllBytes(hook));
    }

    [Fact]
    public async Task UninstallPutsThePlayersFilesBack()
    {
        using var session = await Installed();
        session.Uninstall(_game);
        Assert.All(["MM2KHook/hook.dll", "config/settings.ini", "old.txt"], path => Assert.False(File.Exists(Game(path))));
        // MM2KHook/launcher is the launcher's own folder, the same area SafePath refuses to let a
        // release name.
        Assert.False(Directory.Exists(Game("MM2KHook/launcher")));
        Assert.Equal("my roster", File.ReadAllText(Game("mods/roster.txt")));
        Assert.Equal(Readiness.NotInstalled, (await session.Check(default)).Readiness);
    }

    [Fact]
    public async Task InviteCodeOpensItsChannels()
    {
        // The channel is beta, not stable, so Server serves it only to a Bearer code whose invite
        // lists beta.
        Publish(1, Release1, channel: "beta");
        File.WriteAllText(Path.Combine(_content, "invites.json"), """{"TEAM-42": {"name": "Coach", "channels": ["beta"]}}""");
        _config.Channel = "beta";
        using var session = new Session(_config);

        Assert.Null(await session.Client.CheckInvite("WRONG", default));
        var (name, channels) = (await session.Client.CheckInvite("TEAM-42", default))!.Value;
        Assert.Equal("Coach", name);
        Assert.Equal(["beta"], channels);
        // InviteCode is still empty, so the channel request gets 403.
        Assert.Equal(Readiness.NeedsInvite, (await session.Check(default)).Readiness);

        _config.InviteCode = "TEAM-42";
        var snapshot = await session.Check(default);
        Assert.Equal(Readiness.NotInstalled, snapshot.Readiness);
        Assert.Equal("Release 1.", snapshot.Pointer!.Details.Changelog.Single().Notes);
    }

    [Fact]
    public async Task StatesAndRefusals()
    {
        var small = new Dictionary<string, byte[]> { ["a.txt"] = "a"u8.ToArray() };
        // Without service and content addresses Config.Configured is false.
        using (var unset = new Session(new Config { GameDir = _game }))
            Assert.Equal(Readiness.NotConfigured, (await unset.Check(default)).Readiness);
        // Starting and then disposing a server gives an address on which nothing listens.
        var closed = new Server(_content);
        closed.Dispose();
        using (var offline = new Session(new Config { ServiceUrl = closed.Url, ContentUrl = closed.Url, GameDir = _game }))
            Assert.Equal(Readiness.Offline, (await offline.Check(default)).Readiness);

        using var session = new Session(_config);
        // No channel file exists yet, so the server answers 404.
        Assert.Equal(Readiness.NoRelease, (await session.Check(default)).Readiness);
        // A build other than the game exe's stamp.
        Publish(1, small, build: "00000000");
        Assert.Equal(Readiness.WrongBuild, (await session.Check(default)).Readiness);
        Publish(2, small, minLauncher: "99.0");
        Assert.Equal(Readiness.LauncherOutdated, (await session.Check(default)).Readiness);

        // The channel then moves back from sequence 4 to 3, because each Publish overwrites
        // channels/stable.json.
        Publish(4, small);
        await session.Install(await session.Check(default), default);
        Publish(3, small);
        var older = await session.Check(default);
        Assert.Equal((Readiness.Offline, true), (older.Readiness, older.Message.Contains("older release")));

        // Changing the manifest after it was signed breaks its hash and signature, so the check
        // must refuse it before anything is written.
        var manifest = Path.Combine(_content, Publish(5, small).Manifest);
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"a.txt\"", "\"b.txt\""));
        var changed = await session.Check(default);
        Assert.Equal((Readiness.Offline, true), (changed.Readiness, changed.Message.Contains("Nothing was installed")));
    }

    [Fact]
    public async Task StoppedInstallResumesFromItsPart()
    {
        var big = RandomNumberGenerator.GetBytes(3 * MiB);
        Publish(1, new() { ["big.bin"] = big });
        // The 3 MiB .mm2k-part holds the right first two pieces and zeros in place of the third,
        // so only 1 MiB should be downloaded.
        File.WriteAllBytes(Game("big.bin.mm2k-part"), [.. big[..(2 * MiB)], .. new byte[MiB]]);

        using var session = new Session(_config);
        await session.Install(await session.Check(default), default);
        Assert.Equal(big, File.ReadAllBytes(Game("big.bin")));
        Assert.Equal(MiB, session.Installer!.Stats.Downloaded);
    }

    [Fact]
    public async Task LauncherFeedMustBeSigned()
    {
        var feed = Path.Combine(Directory.CreateDirectory(Path.Combine(_content, "launcher")).FullName, "releases.win.json");
        File.WriteAllText(feed, """{"Assets": [{"PackageId": "MM2KLauncher", "Version": "1.1.0", "Type": "Full", "FileName": "MM2KLauncher-1.1.0-full.nupkg", "Size": 10}]}""");
        var source = new SignedFeedSource(_config.ContentUrl + "/launcher");
        Task Read() => source.GetReleaseFeed(new NullVelopackLogger(), "MM2KLauncher", "win");

        // With no releases.win.json.sig beside the feed, reading it must fail.
        await Assert.ThrowsAsync<LauncherException>(Read);
        // The sign command writes releases.win.json.sig, a base64 ECDSA signature over the feed's
        // exact bytes.
        Assert.Equal(0, await Program.Main(["sign", feed]));
        Assert.Equal("1.1.0", (await source.GetReleaseFeed(new NullVelopackLogger(), "MM2KLauncher", "win")).Assets.Single().Version.ToString());
        // One added space changes the bytes, so the signature no longer matches.
        File.AppendAllText(feed, " ");
        await Assert.ThrowsAsync<LauncherException>(Read);
    }
}
