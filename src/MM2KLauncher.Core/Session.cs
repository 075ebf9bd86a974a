/*
 * Finds the game folder, keeps one Installer for the current folder, and turns network and disk
 * state into a Snapshot that the UI displays. Check runs a fixed ladder of gates: no game, no
 * configured service, no release or fetch failure, a sequence older than one already seen, a
 * launcher too old, an unlisted game build. Only after all of these pass does it build an install
 * plan and choose between NotInstalled, Ready, GameRunning and UpdateAvailable. Install and Repair
 * take that Snapshot back, so Check must run first.
 */
namespace MM2KLauncher.Core;

/// <summary>Wires the pieces together, and the one place the UI asks questions. It hits the network, mutates
/// the installation, or does both; it never shows anything.</summary>
public sealed class Session : IDisposable
{
    public Config Config { get; }
    public UpdateClient Client { get; }
    public Installer? Installer { get; private set; }
    public Action<string>? Log { get; set; }

    public Session(Config config)
    {
        Config = config;
        Client = new UpdateClient(config);
    }

    public string? GameDir()
    {
        // A configured folder wins only while it still passes IsGameFolder; otherwise
        // auto-detection runs, and it may return null.
        if (!string.IsNullOrWhiteSpace(Config.GameDir) && GameLocator.IsGameFolder(Config.GameDir)) return Config.GameDir;
        return GameLocator.Find();
    }

    private Installer InstallerFor(string game)
    {
        // Reuses the cached Installer unless its GameDirPath differs case-insensitively from the
        // full path of the requested folder. Log is copied only when an installer is created, so a
        // Log assigned later does not reach an existing instance.
        if (Installer is null || !string.Equals(Installer.GameDirPath, Path.GetFullPath(game), StringComparison.OrdinalIgnoreCase))
            Installer = new Installer(game, Config, Client) { Log = Log };
        return Installer;
    }

    /// <summary>Decides what the app should show.</summary>
    public async Task<Snapshot> Check(CancellationToken ct)
    {
        var game = GameDir();
        if (game is null)
            return new Snapshot { Channel = Config.Channel, Readiness = Readiness.NoGame,
                Message = "NBA 2K27 wasn't found. Install it through Steam, or choose its folder." };

        var installer = InstallerFor(game);
        var build = GameLocator.Build(game);
        // Stays null when nothing is installed, and every later snapshot reports it unchanged.
        var installedRelease = installer.Installed ? installer.State.Release : null;

        if (!Config.Configured)
            return new Snapshot { GameDir = game, GameBuild = build, InstalledRelease = installedRelease,
                Channel = Config.Channel, Readiness = Readiness.NotConfigured,
                Message = "This launcher has no update service set." };

        // Local helper that builds an Offline snapshot; only the sequence check below uses it.
        Snapshot offlineOrError(string message) => new() { GameDir = game, GameBuild = build,
            InstalledRelease = installedRelease, Channel = Config.Channel, Readiness = Readiness.Offline, Message = message };

        ChannelPointer pointer;
        Manifest manifest;
        try { (pointer, manifest) = await Client.Latest(Config.Channel, ct); }
        catch (NoReleaseException)
        {
            return new Snapshot { GameDir = game, GameBuild = build, InstalledRelease = installedRelease,
                Channel = Config.Channel, Readiness = Readiness.NoRelease,
                Message = Config.Channel == "stable"
                    ? "March Madness 2K isn't out yet. It shows up here by itself as soon as it is."
                    : $"There's no {Config.Channel} release right now. It shows up here by itself when there is." };
        }
        catch (LauncherException x)
        {
            return new Snapshot { GameDir = game, GameBuild = build, InstalledRelease = installedRelease,
                Channel = Config.Channel,
                Readiness = x.Message.Contains("invite") ? Readiness.NeedsInvite : Readiness.Offline,
                Message = x.Message };
        }

        // Never go backwards: if the channel's newest manifest is older than one this computer has already
        // seen, refuse it rather than downgrading.
        var seen = installer.State.SeenSequence.GetValueOrDefault(Config.Channel);
        // A channel never seen before yields 0, so its first check accepts any sequence; an equal
        // sequence also passes.
        if (manifest.Sequence < seen)
            return offlineOrError($"The {Config.Channel} channel offered an older release than one already seen. Nothing was changed.");

        // This runs before the build check, so an outdated launcher is reported even when the game
        // build also mismatches.
        if (!AppInfo.AtLeast(pointer.Details.MinLauncher))
            return new Snapshot { GameDir = game, GameBuild = build, InstalledRelease = installedRelease,
                Channel = Config.Channel, Pointer = pointer, Readiness = Readiness.LauncherOutdated,
                Message = $"March Madness 2K {manifest.Release} needs launcher {pointer.Details.MinLauncher} " +
                          $"or newer (this is {AppInfo.Version}). The launcher updates itself first." };

        // An unreadable build counts as a mismatch. The snapshot then carries a Manifest but no
        // Plan, so Install rejects it.
        if (build is null || !manifest.GameBuilds.Contains(build))
            return new Snapshot { GameDir = game, GameBuild = build, InstalledRelease = installedRelease,
                Channel = Config.Channel, Pointer = pointer, Manifest = manifest, Readiness = Readiness.WrongBuild,
                Message = $"NBA 2K27 was updated (build {build ?? "unknown"}). March Madness 2K " +
                          $"{manifest.Release} is for build {string.Join(", ", manifest.GameBuilds)}; " +
                          "a release for this build will come as an update." };

        // Passes false for checkAll, whereas Repair passes true.
        var plan = await installer.PlanAsync(manifest, false, ct);
        // Ready needs an empty plan, a completed previous apply and a matching manifest id. A
        // complete install of an older manifest with no file differences therefore still shows
        // UpdateAvailable.
        var readiness = !installer.Installed ? Readiness.NotInstalled
            : plan.NothingToDo && installer.State.Complete && installer.State.ManifestId == manifest.Id ? Readiness.Ready
            : Readiness.UpdateAvailable;
        // GameRunning replaces only Ready; a pending update while the game runs still reports
        // UpdateAvailable.
        if (readiness == Readiness.Ready && GameLocator.IsRunning(game)) readiness = Readiness.GameRunning;

        var message = readiness switch
        {
            Readiness.NotInstalled => $"March Madness 2K {manifest.Release}: {Format.Bytes(plan.DownloadBytes)} to download.",
            Readiness.UpdateAvailable => $"Update to {manifest.Release}: {Format.Bytes(plan.DownloadBytes)} to download.",
            Readiness.GameRunning => "NBA 2K27 is running.",
            _ => $"March Madness 2K {manifest.Release} is installed and up to date.",
        };

        return new Snapshot { GameDir = game, GameBuild = build, InstalledRelease = installedRelease,
            Channel = Config.Channel, Pointer = pointer, Manifest = manifest, Plan = plan,
            Readiness = readiness, Message = message };
    }

    public async Task Install(Snapshot snapshot, CancellationToken ct)
    {
        // Snapshots from the earlier gates lack a Manifest or a Plan, and their user message
        // becomes the exception text.
        if (snapshot.Manifest is null || snapshot.GameDir is null || snapshot.Plan is null)
            throw new LauncherException(snapshot.Message);
        // Applies the plan computed during Check; it is not rebuilt here even if files changed
        // since then.
        await InstallerFor(snapshot.GameDir).ApplyAsync(snapshot.Plan, snapshot.Channel, ct);
    }

    public async Task<Plan> Repair(Snapshot snapshot, CancellationToken ct)
    {
        if (snapshot.Manifest is null || snapshot.GameDir is null) throw new LauncherException(snapshot.Message);
        var installer = InstallerFor(snapshot.GameDir);
        // Ignores the snapshot's plan and plans afresh, checking every file; the plan is returned
        // so the caller can see what was applied.
        var plan = await installer.PlanAsync(snapshot.Manifest, checkAll: true, ct);
        await installer.ApplyAsync(plan, snapshot.Channel, ct);
        return plan;
    }

    /// <summary>
    /// Replaces the cached installer if this folder differs from the current one.
    /// </summary>
    public void Uninstall(string gameDir) => InstallerFor(gameDir).Uninstall();

    /// <summary>
    /// Only the client is disposed here; the Installer is left as it is.
    /// </summary>
    public void Dispose() => Client.Dispose();
}

public sealed class Snapshot
{
    public string? GameDir { get; init; }
    public string? GameBuild { get; init; }
    public string? InstalledRelease { get; init; }
    /// <summary>
    /// Defaults to "stable", the channel for which Check words its no-release message differently.
    /// </summary>
    public string Channel { get; init; } = "stable";
    public ChannelPointer? Pointer { get; init; }
    public Manifest? Manifest { get; init; }
    public Plan? Plan { get; init; }
    public Readiness Readiness { get; init; }
    public string Message { get; init; } = "";
}
