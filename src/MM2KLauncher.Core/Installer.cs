using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace MM2KLauncher.Core;

/// <summary>
/// Installs a release into one game folder and records every file it writes, so that updates and
/// uninstall touch only recorded files and backed-up originals.
/// </summary>
public sealed class Installer
{
    private readonly string _game;
    private readonly Config _config;
    private readonly UpdateClient _client;

    public string GameDirPath => _game;
    public InstallState State { get; private set; }
    public Action<string>? Log { get; set; }

    public Installer(string gameDir, Config config, UpdateClient client)
    {
        // Made absolute so the state, backup and folder-cleanup paths all compare against one
        // root.
        _game = Path.GetFullPath(gameDir);
        _config = config;
        _client = client;
        State = LoadState();
    }

    // ---------------------------------------------------------------------
    // State: what is installed, as the launcher remembers it. Everything that
    // follows -- what to add, what to leave alone, what to take back out --
    // reads this record, never a guess.
    // ---------------------------------------------------------------------

    private string StateDir => Path.Combine(_game, "MM2KHook", "launcher");
    private string StatePath => Path.Combine(StateDir, "state.json");
    private string BackupDir => Path.Combine(StateDir, "backup");
    private readonly object _stateLock = new();
    private DateTime _lastSave = DateTime.MinValue;

    private InstallState LoadState()
    {
        try
        {
            // A missing state file means nothing is installed. Only JSON errors are caught; an I/O
            // error while reading propagates out of the constructor.
            if (File.Exists(StatePath))
                return JsonSerializer.Deserialize<InstallState>(File.ReadAllText(StatePath)) ?? new();
        }
        catch (JsonException)
        {
            // Unreadable state: treat as not installed.
        }
        return new();
    }

    /// <summary>
    /// Writes a temp file and then renames it, so a crash mid-write leaves the previous state.json
    /// whole. Holding _stateLock keeps Record from changing State while it is serialized.
    /// </summary>
    private void SaveState(bool force = true)
    {
        lock (_stateLock)
        {
            // An unforced save within 2 seconds of the last one is skipped, so ten files finishing
            // in one second give one write. The forced save at the end of ApplyAsync covers
            // anything skipped.
            if (!force && DateTime.UtcNow - _lastSave < TimeSpan.FromSeconds(2)) return;
            Directory.CreateDirectory(StateDir);
            var tmp = StatePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(State, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, StatePath, overwrite: true);
            _lastSave = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// True once any file is recorded, even if State.Complete is false.
    /// </summary>
    public bool Installed => State.Files.Count > 0;

    // ---------------------------------------------------------------------
    // Update: plan what has to change, then make the game match the manifest
    // ---------------------------------------------------------------------

    public LiveStats Stats { get; } = new();

    // Identical bytes already in the game folder, keyed by chunk hash as
    // path + offset + size. Two chunks with the same hash are the same bytes,
    // so a file can be rebuilt from bytes the install already holds instead
    // of downloading them.
    private readonly ConcurrentDictionary<string, (string Path, long Offset, int Size)> _local = new();
    // Chunks being downloaded, so a chunk several files share is fetched once.
    private readonly ConcurrentDictionary<string, Lazy<Task<byte[]>>> _inflight = new();
    private readonly ConcurrentDictionary<SafeFileHandle, string> _partPaths = new();

    /// <summary>
    /// Also advances Stats.BytesDone, so hashing shows as progress while checking.
    /// FileShare.ReadWrite lets it read a file the game holds open.
    /// </summary>
    private async Task<string> HashFile(string full, CancellationToken ct)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        await using var stream = new FileStream(full, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite, 64 * 1024, useAsync: true);
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            sha.AppendData(buffer, 0, read);
            Interlocked.Add(ref Stats.BytesDone, read);
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    /// <summary>
    /// Offsets are running sums of the sizes: sizes 4, 4, 2 give offsets 0, 4, 8. Each size must
    /// fit in an int, and sizes needs at least as many entries as hashes.
    /// </summary>
    private void Index(string full, IReadOnlyList<string> hashes, IReadOnlyList<long> sizes,
        bool replace = false)
    {
        long offset = 0;
        for (var i = 0; i < hashes.Count; i++)
        {
            var point = (full, offset, (int)sizes[i]);
            // A file just written replaces earlier entries; otherwise the
            // first location found is kept.
            if (replace) _local[hashes[i]] = point;
            else _local.TryAdd(hashes[i], point);
            offset += sizes[i];
        }
    }

    public async Task<Plan> PlanAsync(Manifest manifest, bool checkAll, CancellationToken ct)
    {
        var plan = new Plan { Manifest = manifest };
        // Starts empty so reuse reflects only what this pass finds on disk.
        _local.Clear();
        Stats.Stage = checkAll ? "Checking files" : "Comparing";
        Stats.FilesTotal = manifest.Files.Count;
        Stats.FilesDone = 0;
        // The byte total is known only when every file is hashed. In compare mode most files are
        // not hashed, so it stays 0.
        Stats.BytesTotal = checkAll ? manifest.InstalledBytes : 0;
        Stats.BytesDone = 0;
        var wanted = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);

        foreach (var f in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            Stats.CurrentFile = f.Path;
            var full = SafePath.Resolve(_game, f.Path);
            State.Files.TryGetValue(f.Path, out var mine);

            var info = new FileInfo(full);
            string? hash = null;
            var current = false;
            if (info.Exists)
            {
                // Same size and same write tick as recorded means nothing has touched the file
                // since we wrote it.
                var intact = mine != null && info.Length == mine.Size
                    && info.LastWriteTimeUtc.Ticks == mine.WriteTimeUtc;
                if (!checkAll && intact) hash = mine!.Sha256;   // normal update: trust *our* last write
                else if (info.Length == f.Size || mine != null) hash = await HashFile(full, ct);
                current = hash == f.Sha256;
                // The previous version is still intact, so its chunks can be copied instead of
                // downloaded.
                if (!current && mine != null && hash == mine.Sha256)
                    Index(full, mine.Chunks, mine.ChunkSizes);
            }

            if (current)
            {
                plan.UpToDate++;
                Index(full, f.Chunks.Select(c => c.Hash).ToList(), f.Chunks.Select(c => c.Size).ToList());
                // The bytes are right but the record is missing or out of date. Re-recording lets
                // the next normal update trust the file without hashing it.
                if (mine == null || mine.Sha256 != f.Sha256 || mine.WriteTimeUtc != info.LastWriteTimeUtc.Ticks)
                    Record(f, full);
            }
            // An edited config is the player's; the new one waits beside it.
            else if (f.Config && info.Exists && mine != null && hash != mine.Sha256)
            {
                var waiting = full + ".mm2k-new";
                var isCurrent = File.Exists(waiting) && new FileInfo(waiting).Length == f.Size &&
                                await HashFile(waiting, ct) == f.Sha256;
                if (isCurrent) plan.UpToDate++;
                else plan.ConfigKept.Add(f);
            }
            else plan.ToWrite.Add(f);
            Stats.FilesDone++;
        }

        // Paths we recorded that this manifest no longer lists are removed on apply.
        foreach (var path in State.Files.Keys)
            if (!wanted.Contains(path)) plan.ToRemove.Add(path);

        // Each missing chunk is counted once per hash. The estimate sums StoredSize, the same
        // figure FillChunk adds to and takes from Stats.DownloadTotal.
        var download = plan.ToWrite.Concat(plan.ConfigKept).SelectMany(f => f.Chunks)
            .Where(c => !_local.ContainsKey(c.Hash))
            .DistinctBy(c => c.Hash)
            .ToList();
        plan.DownloadBytes = download.Sum(c => c.StoredSize);
        Stats.CurrentFile = "";
        return plan;
    }

    private void Record(ManifestFile f, string full)
    {
        lock (_stateLock)
        {
            // The write time is read from disk after the file lands, so the next intact check
            // compares against that exact tick.
            State.Files[f.Path] = new InstalledFile
            {
                Size = f.Size,
                Sha256 = f.Sha256,
                WriteTimeUtc = File.GetLastWriteTimeUtc(full).Ticks,
                Config = f.Config,
                Chunks = f.Chunks.Select(c => c.Hash).ToList(),
                ChunkSizes = f.Chunks.Select(c => c.Size).ToList(),
            };
        }
    }

    // ---------------------------------------------------------------------
    // Apply
    //
    // Every file is assembled at <path>.mm2k-part from chunks: bytes the game
    // folder already holds (the previous install, under its old names; a file
    // that came down earlier in the same run) are reused, and everything else
    // is downloaded. A part left by a run that stopped mid-way is reused
    // chunk by chunk. The part is hashed before it becomes the file; a part
    // that fails its check is deleted.
    // ---------------------------------------------------------------------

    public async Task ApplyAsync(Plan plan, string channel, CancellationToken ct)
    {
        if (GameLocator.IsRunning(_game))
            throw new LauncherException("Close NBA 2K27 first: its files can't be replaced while it runs.");
        CheckSpace(plan);

        // Persisted before any file changes, so a stopped run leaves a state that reads as
        // incomplete.
        State.Complete = false;            // an install in progress; cleared only when it finishes
        SaveState(force: true);

        Stats.Stage = "Installing";
        Stats.FilesTotal = plan.ToWrite.Count + plan.ConfigKept.Count;
        Stats.FilesDone = 0;
        Stats.BytesTotal = plan.WriteBytes;
        Stats.BytesDone = 0;
        Stats.DownloadTotal = plan.DownloadBytes;
        Stats.Downloaded = 0;
        Stats.Reused = 0;
        // Shared by every file, so this caps concurrent fetches for the whole run.
        using var downloads = new SemaphoreSlim(_config.Downloads);

        // Largest files start first, so a big one does not run alone at the end. The 4 writers
        // match the 4 parts CheckSpace allows for.
        var work = plan.ToWrite.Select(f => (File: f, Beside: false))
            .Concat(plan.ConfigKept.Select(f => (File: f, Beside: true)))
            .OrderByDescending(w => w.File.Size).ToList();
        await Parallel.ForEachAsync(work,
            new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            async (w, token) =>
            {
                await BuildFile(w.File, w.Beside, downloads, token);
                Interlocked.Increment(ref Stats.FilesDone);
                SaveState(force: false);
            });

        // Reached only if every file built. Any failure throws out of ForEachAsync before anything
        // is removed, and Complete stays false.
        foreach (var path in plan.ToRemove)
            RemoveFile(path);

        State.Release = plan.Manifest.Release;
        State.Sequence = plan.Manifest.Sequence;
        State.ManifestId = plan.Manifest.Id;
        State.Channel = channel;
        // Never moves backwards: with 12 seen, installing sequence 10 keeps 12.
        State.SeenSequence[channel] = Math.Max(State.SeenSequence.GetValueOrDefault(channel), plan.Manifest.Sequence);
        State.Complete = true;
        Stats.Stage = "Done";
        Stats.CurrentFile = "";
        SaveState(force: true);
    }

    private void CheckSpace(Plan plan)
    {
        // Disk the write leaves in use: new bytes beside our own copies of the
        // same paths (the old one is replaced as each file lands).
        long writes = 0;
        foreach (var f in plan.ToWrite)
        {
            var full = SafePath.Resolve(_game, f.Path);
            // Counts only growth. A 100 MB file replacing 80 MB adds 20 MB; a new 50 MB file adds
            // 50 MB.
            writes += f.Size - (File.Exists(full) ? new FileInfo(full).Length : 0);
        }
        // A kept config keeps the old file, so the new one counts at full size.
        writes += plan.ConfigKept.Sum(f => f.Size);
        // Room for the largest part once per parallel writer, plus a margin.
        var part = plan.ToWrite.Concat(plan.ConfigKept).Select(f => f.Size).DefaultIfEmpty(0).Max();
        // Example: 2 GB of growth with a 1 GB largest file needs 2 + 4 + 0.5 = 6.5 GB free.
        var need = Math.Max(writes, 0) + 4L * part + 512L * 1024 * 1024;
        var drive = new DriveInfo(Path.GetPathRoot(_game)!);
        if (drive.AvailableFreeSpace < need)
            throw new LauncherException(
                $"Not enough disk space: {Format.Bytes(need)} needed, " +
                $"{Format.Bytes(drive.AvailableFreeSpace)} free on {Path.GetPathRoot(_game)}.");
    }

    private async Task BuildFile(ManifestFile f, bool beside, SemaphoreSlim downloads, CancellationToken ct)
    {
        var dest = SafePath.Resolve(_game, f.Path);
        var target = beside ? dest + ".mm2k-new" : dest;
        var part = target + ".mm2k-part";
        Stats.CurrentFile = f.Path;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // Only a part already at full length is checked chunk by chunk. Otherwise every chunk is
        // written over it.
        var resuming = File.Exists(part) && new FileInfo(part).Length == f.Size;
        // FileShare.Read lets other files copy chunks out of this part while only this handle
        // writes.
        using (var handle = File.OpenHandle(part, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                   FileShare.Read, FileOptions.Asynchronous))
        {
            // Lets chunks fetched into this part be indexed by its path for other files to reuse.
            _partPaths[handle] = part;
            // The full length is set up front, so chunks can land at their offsets in any order.
            RandomAccess.SetLength(handle, f.Size);
            var tasks = new List<Task>();
            // Chunks are filled a few at a time: each holds a chunk-sized buffer.
            using var gate = new SemaphoreSlim(_config.Downloads);
            long offset = 0;
            foreach (var chunk in f.Chunks)
            {
                var at = offset;
                offset += chunk.Size;
                tasks.Add(Task.Run(async () =>
                {
                    await gate.WaitAsync(ct);
                    try { await FillChunk(handle, chunk, at, resuming, downloads, ct); }
                    finally { gate.Release(); }
                }, ct));
            }
            // Settle every writer before the handle closes: a file still being
            // filled must not also be readable and movable.
            try { await Task.WhenAll(tasks); }
            finally { _partPaths.TryRemove(handle, out _); }
            // Flushed before the hash and the rename, so the file that lands is on disk.
            RandomAccess.FlushToDisk(handle);
        }

        // Checks the whole file on top of the per-chunk checks. A failed part is deleted so the
        // next run cannot resume from it.
        if (await HashPart(part, ct) != f.Sha256)
        {
            File.Delete(part);
            throw new LauncherException(f.Path + " came out wrong after downloading; it was not installed. Try again.");
        }

        // The player's own file of the same name is kept before ours goes in,
        // the first time only -- the update that follows must not overwrite
        // it. Beside-files (kept configs) never displace anything.
        if (!beside && File.Exists(dest))
        {
            bool owned;
            // A path we recorded or already backed up holds our own copy, which is simply
            // replaced.
            lock (_stateLock) owned = State.Files.ContainsKey(f.Path) || State.Backups.ContainsKey(f.Path);
            if (!owned)
            {
                var kept = Path.Combine(BackupDir, f.Path.Replace('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
                await MoveWithRetry(dest, kept, ct);
                // The value is the relative path under BackupDir that RemoveFile restores from.
                lock (_stateLock) State.Backups[f.Path] = f.Path;
                Log?.Invoke("kept your own " + f.Path + " (it is put back on uninstall)");
            }
        }
        await MoveWithRetry(part, target, ct);
        if (beside)
        {
            Log?.Invoke("kept your edited " + f.Path + "; the release's version is beside it as " +
                        Path.GetFileName(target));
            // Nothing landed at dest, so the record stays as it is -- but if it
            // never knew this hash, the same update must not fetch the file
            // again on the next pass.
            lock (_stateLock) if (State.Files.TryGetValue(f.Path, out var r)) r.Sha256 = f.Sha256;
        }
        else
        {
            Record(f, dest);
            // replace points later files at the final path, because the part path stops existing
            // after the move.
            Index(dest, f.Chunks.Select(c => c.Hash).ToList(), f.Chunks.Select(c => c.Size).ToList(), replace: true);
        }
    }

    // The game holds our own files open, so a move can need a brief retry --
    // the download behind it has already happened, so the gap is a moment
    // per file, not a missing game.
    private static async Task MoveWithRetry(string from, string to, CancellationToken ct)
    {
        // Up to 39 waits of 50, 100, … ms, capped at 500 ms, about 17 s in all. The 40th failure
        // and any other exception type propagate.
        for (var attempt = 1; ; attempt++)
        {
            try { File.Move(from, to, overwrite: true); return; }
            catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && attempt < 40)
            {
                await Task.Delay(Math.Min(50 * attempt, 500), ct);
            }
        }
    }

    /// <summary>
    /// Unlike HashFile, this adds nothing to BytesDone. FileShare.Read fails if another writer
    /// still holds the part.
    /// </summary>
    private async Task<string> HashPart(string part, CancellationToken ct)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        await using var stream = new FileStream(part, FileMode.Open, FileAccess.Read,
            FileShare.Read, 64 * 1024, useAsync: true);
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0) sha.AppendData(buffer, 0, read);
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    private async Task FillChunk(SafeFileHandle handle, Chunk chunk, long offset, bool resuming,
        SemaphoreSlim downloads, CancellationToken ct)
    {
        // Nothing to write: the part already has its length.
        if (chunk.Size == 0) return;
        var buffer = new byte[chunk.Size];

        // Already here: a part from a run that stopped mid-way. Checked, so a
        // stale tail or a file that has since changed is not trusted.
        if (resuming && await RandomAccess.ReadAsync(handle, buffer, offset, ct) == buffer.Length
            && Matches(buffer, chunk))
        {
            Interlocked.Add(ref Stats.BytesDone, chunk.Size);
            // A chunk found in the part needs no fetch, so its stored size comes off the download
            // total.
            Interlocked.Add(ref Stats.DownloadTotal, -chunk.StoredSize);   // nothing to fetch
            return;
        }

        // Already in the game folder under an old name (the unchanged parts of a
        // grown ss.big; an exe the patcher didn't touch).
        if (_local.TryGetValue(chunk.Hash, out var src))
        {
            try
            {
                using var from = File.OpenHandle(src.Path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // The source is hashed before copying, since the file at that path may have
                // changed since it was indexed.
                if (await RandomAccess.ReadAsync(from, buffer, src.Offset, ct) == buffer.Length
                    && Matches(buffer, chunk))
                {
                    await RandomAccess.WriteAsync(handle, buffer, offset, ct);
                    Interlocked.Add(ref Stats.BytesDone, chunk.Size);
                    Interlocked.Add(ref Stats.Reused, chunk.Size);
                    return;
                }
            }
            catch (IOException) { }          // source vanished; fall through to download
            catch (UnauthorizedAccessException) { }
            // A bad or unreadable source is dropped so other files don't retry it. The plan
            // counted the chunk as local, so it joins the download total.
            _local.TryRemove(chunk.Hash, out _);
            Interlocked.Add(ref Stats.DownloadTotal, chunk.StoredSize);
        }

        // Duplicates fetch once: the hash names the bytes.
        var fetch = _inflight.GetOrAdd(chunk.Hash, _ => new Lazy<Task<byte[]>>(
            () => Download(chunk, downloads, ct)));
        byte[] data;
        try { data = await fetch.Value; }
        finally { _inflight.TryRemove(new KeyValuePair<string, Lazy<Task<byte[]>>>(chunk.Hash, fetch)); }
        await RandomAccess.WriteAsync(handle, data, offset, ct);
        Interlocked.Add(ref Stats.BytesDone, chunk.Size);
        // TryAdd keeps an existing location. Otherwise later files copy this chunk out of the
        // part.
        _local.TryAdd(chunk.Hash, (PartPath(handle), offset, (int)chunk.Size));
    }

    private async Task<byte[]> Download(Chunk chunk, SemaphoreSlim downloads, CancellationToken ct)
    {
        await downloads.WaitAsync(ct);
        try { return await _client.Chunk(chunk, n => Interlocked.Add(ref Stats.Downloaded, n), ct); }
        finally { downloads.Release(); }
    }

    private string PartPath(SafeFileHandle handle) =>
        _partPaths.GetValueOrDefault(handle, "");

    private static bool Matches(byte[] data, Chunk chunk) =>
        Convert.ToHexStringLower(SHA256.HashData(data)).Equals(chunk.Hash, StringComparison.Ordinal);

    // ---------------------------------------------------------------------
    // Remove files no release needs any more, and anything of ours left behind
    // ---------------------------------------------------------------------

    private void RemoveFile(string path)
    {
        var full = SafePath.Resolve(_game, path);
        // TryDelete swallows only IOException; an access error propagates.
        TryDelete(full);
        TryDelete(full + ".mm2k-part");
        TryDelete(full + ".mm2k-new");
        // The player's own file goes back after ours is deleted.
        if (State.Backups.TryGetValue(path, out var kept))
        {
            var waiting = Path.Combine(BackupDir, kept.Replace('/', '\\'));
            if (File.Exists(waiting))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                // A single attempt, without the retry used during apply.
                File.Move(waiting, full, overwrite: true);
                Log?.Invoke("put back your own " + path);
            }
            State.Backups.Remove(path);
        }
        State.Files.Remove(path);
        RemoveEmptyFolders(Path.GetDirectoryName(full)!);
    }

    private void RemoveEmptyFolders(string dir)
    {
        // The trailing separator is trimmed so the length test stops at the root. The loop also
        // stops at the first folder that has entries.
        var root = Path.GetFullPath(_game).TrimEnd('\\');
        while (dir.Length > root.Length && dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)
               && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
        {
            Directory.Delete(dir);
            dir = Path.GetDirectoryName(dir)!;
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
    }

    // ---------------------------------------------------------------------
    // Uninstall
    // ---------------------------------------------------------------------

    public void Uninstall()
    {
        if (GameLocator.IsRunning(_game))
            throw new LauncherException("Close NBA 2K27 first: its files can't be removed while it runs.");
        Stats.Stage = "Removing";
        // Keys are copied because RemoveFile removes entries while this loops.
        foreach (var path in State.Files.Keys.ToList()) RemoveFile(path);
        // Restores backups whose path is no longer in Files.
        foreach (var path in State.Backups.Keys.ToList()) RemoveFile(path);
        State = new();
        // Runs after every restore, since StateDir holds the backup folder.
        try { Directory.Delete(StateDir, recursive: true); } catch (IOException) { }
        RemoveEmptyFolders(Path.GetDirectoryName(StateDir)!);
        Stats.Stage = "Removed";
    }
}

public static class Format
{
    /// <summary>
    /// 1024-based, so 1,572,864 bytes shows as "1.5 MB".
    /// </summary>
    public static string Bytes(long n) =>
        n >= 1024L * 1024 * 1024 ? $"{n / 1024.0 / 1024 / 1024:0.00} GB"
        : n >= 1024L * 1024 ? $"{n / 1024.0 / 1024:0.0} MB"
        : n >= 1024 ? $"{n / 1024.0:0} KB"
        : $"{n} B";
}
