namespace MM2KLauncher.Core;

/// <summary>What an install or repair has to do to make the game folder match a manifest.</summary>
public sealed class Plan
{
    public required Manifest Manifest { get; init; }
    public List<ManifestFile> ToWrite { get; } = [];
    /// <summary>Configs the player edited: the release's version goes beside them.</summary>
    public List<ManifestFile> ConfigKept { get; } = [];
    public List<string> ToRemove { get; } = [];
    public int UpToDate { get; set; }
    public long DownloadBytes { get; set; }
    public long WriteBytes => ToWrite.Concat(ConfigKept).Sum(f => f.Size);
    public bool NothingToDo => ToWrite.Count == 0 && ConfigKept.Count == 0 && ToRemove.Count == 0;
}

/// <summary>Progress of the running plan or install. Fields, not properties: the Installer updates them
/// through Interlocked from several writers at once.</summary>
public sealed class LiveStats
{
    public string Stage = "";
    public string CurrentFile = "";
    public int FilesTotal;
    public int FilesDone;
    public long BytesTotal;
    public long BytesDone;
    public long DownloadTotal;
    public long Downloaded;
    public long Reused;
}
