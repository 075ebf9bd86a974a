/*
 * Drives the launcher's single window. On load it re-applies any saved invite code, then asks
 * Session.Check for a Snapshot and turns its Readiness into the main button's label and the Repair
 * and Uninstall buttons. Each long action goes through Act, which locks the Actions panel,
 * refreshes progress every 250 ms and checks again when done. A five-minute timer re-checks while
 * nothing is running, and closing the window cancels the shared token and disposes the session.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using MM2KLauncher.Core;

namespace MM2KLauncher;

/// <summary>Shows what Session.Check says and offers the one action that fits it; the Core does the work.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The same Config object is handed to the Session and is also edited and saved here when the
    /// folder, invite code or channel changes.
    /// </summary>
    private readonly Config _config = Config.Load();
    private readonly Session _session;
    /// <summary>
    /// One token for every check and action. It is cancelled when the window closes, and Act reads
    /// it to skip the follow-up check after that.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    // While idle, check again now and then: a release shows up here by itself.
    private readonly DispatcherTimer _recheck = new() { Interval = TimeSpan.FromMinutes(5) };
    private readonly DispatcherTimer _progress = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private Snapshot? _snapshot;
    private bool _busy;
    /// <summary>
    /// Set by the launcher download's progress callback. While it has a value, ShowProgress shows
    /// it instead of installer stats, and Act clears it when the action ends.
    /// </summary>
    private int? _launcherPercent;

    public MainWindow()
    {
        InitializeComponent();
        _session = new Session(_config)
        {
            Log = line => Dispatcher.BeginInvoke(() => { LogBox.AppendText(line + Environment.NewLine); LogBox.ScrollToEnd(); }),
        };
        // Skipped while an action runs, because Act does its own check when it finishes.
        _recheck.Tick += async (_, _) => { if (!_busy) await Check(); };
        _progress.Tick += (_, _) => ShowProgress();
        Loaded += async (_, _) =>
        {
            // A saved invite code fills the channel box as it did when it was entered.
            await Act(ct => string.IsNullOrWhiteSpace(_config.InviteCode) ? Task.FromResult<string?>(null) : UseInvite(_config.InviteCode, ct));
            _recheck.Start();
        };
        Closed += (_, _) =>
        {
            _closing.Cancel();
            _session.Dispose();
        };
    }

    private async Task Check()
    {
        // _snapshot is replaced only on success. On failure the previous snapshot stays, so the
        // buttons keep acting on it.
        try { Show(_snapshot = await _session.Check(_closing.Token)); }
        catch (Exception e) { Status.Text = e.Message; }
    }

    private void Show(Snapshot snapshot)
    {
        Status.Text = snapshot.Message;
        Details.Text = $"Game folder: {snapshot.GameDir ?? "not found"} (build {snapshot.GameBuild ?? "unknown"})\n" +
                       $"Installed: {snapshot.InstalledRelease ?? "nothing yet"}    Channel: {snapshot.Channel}";
        // No pointer gives an empty changelog. Entries are separated by a blank line.
        Changelog.Text = string.Join("\n\n", (snapshot.Pointer?.Details.Changelog ?? [])
            .Select(c => $"{c.Release} ({c.Date})\n{c.Notes}"));
        MainButton.Content = snapshot.Readiness switch
        {
            Readiness.NoGame => "Choose the game folder…",
            Readiness.NotInstalled => "Install",
            Readiness.UpdateAvailable => "Update",
            Readiness.LauncherOutdated => "Update the launcher",
            Readiness.NeedsInvite => "Enter an invite code",
            _ => "Check again",
        };
        // Repair needs both an installed release and a manifest to compare the folder against.
        RepairButton.Visibility = snapshot.InstalledRelease is not null && snapshot.Manifest is not null ? Visibility.Visible : Visibility.Collapsed;
        UninstallButton.Visibility = snapshot.InstalledRelease is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Runs one action with the buttons off and the progress showing, then checks again. What the
    /// action returns, or the message of what it threw, stays in the status line.</summary>
    private async Task Act(Func<CancellationToken, Task<string?>> action)
    {
        _busy = true;
        Actions.IsEnabled = false;
        Working.Visibility = Visibility.Visible;
        _progress.Start();
        string? said;
        // Exceptions become status text, so callers of Act never see them.
        try { said = await action(_closing.Token); }
        catch (Exception e) { said = e.Message; }
        finally
        {
            // Runs on success and failure alike, so the UI is never left locked.
            _progress.Stop();
            _launcherPercent = null;
            Working.Visibility = Visibility.Collapsed;
            Actions.IsEnabled = true;
            _busy = false;
        }
        // The window is gone, so skip the check.
        if (_closing.IsCancellationRequested) return;
        await Check();
        // Check writes the snapshot's message into Status, so the action's own message is set
        // after it to stay visible.
        if (said is not null) Status.Text = said;
    }

    private void ShowProgress()
    {
        if (_launcherPercent is { } percent)
        {
            Progress.Value = percent;
            ProgressText.Text = $"Downloading the new launcher: {percent}%";
            return;
        }
        if (_session.Installer?.Stats is not { } s) return;
        // Percent of bytes written, for example 300 MB of 1200 MB gives 25. A zero total shows 0
        // instead of dividing by zero.
        Progress.Value = s.BytesTotal > 0 ? 100.0 * s.BytesDone / s.BytesTotal : 0;
        ProgressText.Text = $"{s.Stage} {s.CurrentFile}: {s.FilesDone} of {s.FilesTotal} files, " +
                            $"{Format.Bytes(s.BytesDone)} of {Format.Bytes(s.BytesTotal)}, " +
                            $"downloaded {Format.Bytes(s.Downloaded)} of {Format.Bytes(s.DownloadTotal)}, reused {Format.Bytes(s.Reused)}";
    }

    private async void MainButton_Click(object sender, RoutedEventArgs e)
    {
        // Captured so the lambda below installs exactly the snapshot whose state chose this case,
        // even if _snapshot is replaced meanwhile.
        var snapshot = _snapshot;
        switch (snapshot?.Readiness)
        {
            case Readiness.NoGame:
                await ChooseGameFolder();
                break;
            case Readiness.NotInstalled or Readiness.UpdateAvailable:
                await Act(async ct => { await _session.Install(snapshot, ct); return null; });
                break;
            case Readiness.LauncherOutdated:
                await Act(UpdateLauncher);
                break;
            case Readiness.NeedsInvite:
                InviteBox.Focus();
                break;
            // Also covers a null snapshot, when no check has succeeded yet.
            default:
                await Check();
                break;
        }
    }

    private async void FolderButton_Click(object sender, RoutedEventArgs e) => await ChooseGameFolder();

    private async Task ChooseGameFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Choose the NBA 2K27 folder" };
        if (dialog.ShowDialog(this) != true) return;
        // Nothing is saved unless the chosen folder holds the game's exe.
        if (!GameLocator.IsGameFolder(dialog.FolderName))
        {
            Status.Text = "That folder doesn't hold nba2k27.exe. Choose the folder NBA 2K27 is installed in.";
            return;
        }
        _config.GameDir = dialog.FolderName;
        _config.Save();
        await Check();
    }

    private async void RepairButton_Click(object sender, RoutedEventArgs e)
    {
        // The Repair button is visible only after a snapshot with an installed release and a
        // manifest was shown, so one is set here.
        var snapshot = _snapshot!;
        await Act(async ct =>
        {
            var plan = await _session.Repair(snapshot, ct);
            return $"Repair checked every file and replaced {plan.ToWrite.Count} of {plan.Manifest.Files.Count}.";
        });
    }

    private async void UninstallButton_Click(object sender, RoutedEventArgs e)
    {
        // Leaves without acting when no game folder is known or the answer isn't Yes.
        if (_snapshot?.GameDir is not { } game
            || MessageBox.Show(this, "Remove March Madness 2K from NBA 2K27? Your own files that it replaced are put back.",
                   "Uninstall", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Uninstall is synchronous, so Task.Run keeps the window responsive while it works.
        await Act(async ct => { await Task.Run(() => _session.Uninstall(game), ct); return null; });
    }

    private async Task<string?> UpdateLauncher(CancellationToken ct)
    {
        var manager = SignedFeedSource.Manager(_config);
        // The returned text ends up in the status line through Act.
        if (!manager.IsInstalled)
            return "This launcher wasn't installed by its installer, so it can't update itself. Install the new launcher by hand.";
        var update = await manager.CheckForUpdatesAsync();
        if (update is null) return "There's no newer launcher yet. Try again later.";
        // The callback only stores the percent. The 250 ms progress timer picks it up on its next
        // tick.
        await manager.DownloadUpdatesAsync(update, percent => _launcherPercent = percent, ct);
        manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
        return null;
    }

    private async void InviteButton_Click(object sender, RoutedEventArgs e) => await Act(ct => UseInvite(InviteBox.Text, ct));

    /// <summary>Checks a code; a good one is saved and its channels offered. Returns what to say when it isn't.</summary>
    private async Task<string?> UseInvite(string code, CancellationToken ct)
    {
        // A null result means the service rejected the code.
        if (await _session.Client.CheckInvite(code, ct) is not { } invite) return "That invite code isn't valid.";
        _config.InviteCode = code.Trim();
        _config.Save();
        InviteName.Text = $"Invited: {invite.Name}";
        // Lists "stable" first and only once, even when the invite also names it.
        ChannelBox.ItemsSource = new[] { "stable" }.Concat(invite.Channels).Distinct().ToList();
        // This raises SelectionChanged, but the handler stops there because the channel equals the
        // saved one.
        ChannelBox.SelectedItem = _config.Channel;
        return null;
    }

    private async void ChannelBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores an empty or unchanged selection, so only a real change saves and re-checks.
        if (ChannelBox.SelectedItem is not string channel || channel == _config.Channel) return;
        _config.Channel = channel;
        _config.Save();
        await Check();
    }
}
