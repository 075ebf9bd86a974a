/*
 * Turns a release manifest's JSON bytes into typed records, and declares the JSON shapes of the
 * channel pointer, the release info and the saved install state. Manifest.Parse reads the document
 * by hand with JsonDocument. It rejects any format other than 1, passes each file path through
 * SafePath.Check, and builds chunk lists from positional arrays. ChannelPointer, ReleaseInfo and
 * ChangelogEntry are mapped through System.Text.Json attributes, and ChannelPointer.Details is
 * filled in separately. InstallState keeps the installed files by path, along with backups and the
 * highest sequence seen per channel.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MM2KLauncher.Core;

/// <summary>One piece of a file: where it is in the pack, how big it is once unpacked, and how many bytes
/// it takes on the wire. <c>raw</c> means the piece is stored as-is.</summary>
public sealed record Chunk(string Hash, long Size, long StoredSize, bool Raw);

/// <summary>
/// One file entry of a parsed manifest; when it is built by Manifest.Parse, its Path has already
/// passed SafePath.Check.
/// </summary>
public sealed class ManifestFile
{
    public required string Path { get; init; }
    public long Size { get; init; }
    public required string Sha256 { get; init; }
    public bool Config { get; init; }
    public required List<Chunk> Chunks { get; init; }
}

public sealed class Manifest
{
    public required string Id { get; init; }
    public int Format { get; init; }
    public required string Release { get; init; }
    public int Sequence { get; init; }
    public required List<string> GameBuilds { get; init; }
    public required List<ManifestFile> Files { get; init; }
    /// <summary>
    /// Sums the unpacked Size of every file, not StoredSize. It is recomputed on each read and is 0
    /// for an empty file list.
    /// </summary>
    public long InstalledBytes => Files.Sum(f => f.Size);

    /// <summary>
    /// Id comes from the caller, not the JSON. Any missing required property makes GetProperty
    /// throw, so a partial manifest is never returned.
    /// </summary>
    public static Manifest Parse(string id, byte[] data)
    {
        using var doc = JsonDocument.Parse(data);
        var root = doc.RootElement;
        var format = root.GetProperty("format").GetInt32();
        // Only format 1 is accepted. A format of 2, and equally 0, fails here with the same "newer
        // launcher" message.
        if (format != 1) throw new LauncherException($"This release needs a newer launcher (manifest format {format}).");

        var files = new List<ManifestFile>();
        foreach (var f in root.GetProperty("files").EnumerateArray())
        {
            var chunks = new List<Chunk>();
            foreach (var c in f.GetProperty("chunks").EnumerateArray())
            {
                // A chunk is a JSON array [hash, size, storedSize, optional flag]. ["h", 1048576,
                // 400000] gives Raw false, and only a fourth element equal to "raw" makes it true.
                var raw = c.GetArrayLength() > 3 && c[3].GetString() == "raw";
                chunks.Add(new(c[0].GetString()!, c[1].GetInt64(), c[2].GetInt64(), raw));
            }
            files.Add(new ManifestFile
            {
                Path = SafePath.Check(f.GetProperty("path").GetString()!),
                Size = f.GetProperty("size").GetInt64(),
                Sha256 = f.GetProperty("sha256").GetString()!,
                Config = f.TryGetProperty("config", out var cfg) && cfg.GetBoolean(),
                Chunks = chunks,
            });
        }

        return new Manifest
        {
            Id = id,
            Format = format,
            Release = root.GetProperty("release").GetString()!,
            Sequence = root.GetProperty("sequence").GetInt32(),
            GameBuilds = root.GetProperty("game").GetProperty("builds").EnumerateArray()
                .Select(b => b.GetString()!.ToUpperInvariant()).ToList(),
            Files = files,
        };
    }
}

/// <summary>The channel pointer: it says which manifest to fetch and carries the signatures to check it with.</summary>
public sealed class ChannelPointer
{
    /// <summary>
    /// These properties map to snake_case JSON keys. A missing key leaves the empty string or zero
    /// default.
    /// </summary>
    [JsonPropertyName("sequence")] public int Sequence { get; set; }
    [JsonPropertyName("channel")] public string Channel { get; set; } = "";
    [JsonPropertyName("release")] public string Release { get; set; } = "";
    [JsonPropertyName("manifest")] public string Manifest { get; set; } = "";
    [JsonPropertyName("manifest_sha256")] public string ManifestSha256 { get; set; } = "";
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";
    [JsonPropertyName("info")] public string Info { get; set; } = "";
    [JsonPropertyName("info_signature")] public string InfoSignature { get; set; } = "";
    [JsonPropertyName("published")] public string Published { get; set; } = "";
    /// <summary>The release-info block, once <see cref="Info"/> has been fetched and verified.</summary>
    [JsonIgnore] public ReleaseInfo Details { get; set; } = new();
}

/// <summary>release-info.json: the minimum launcher version and the changelog of a release.</summary>
public sealed class ReleaseInfo
{
    [JsonPropertyName("sequence")] public int Sequence { get; set; }
    [JsonPropertyName("channel")] public string Channel { get; set; } = "";
    [JsonPropertyName("release")] public string Release { get; set; } = "";
    [JsonPropertyName("min_launcher")] public string MinLauncher { get; set; } = "";
    /// <summary>
    /// Defaults to an empty list, so a release info without a changelog still deserializes.
    /// </summary>
    [JsonPropertyName("changelog")] public List<ChangelogEntry> Changelog { get; set; } = [];
}

public sealed class ChangelogEntry
{
    [JsonPropertyName("release")] public string Release { get; set; } = "";
    [JsonPropertyName("date")] public string Date { get; set; } = "";
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
}

/// <summary>What is on disk after an install.</summary>
public sealed class InstalledFile
{
    public string Sha256 { get; set; } = "";
    public List<string> Chunks { get; set; } = [];
    public List<long> ChunkSizes { get; set; } = [];
    public long Size { get; set; }
    public long WriteTimeUtc { get; set; }
    public bool Config { get; set; }
}

public sealed class InstallState
{
    public int Format { get; set; } = 1;
    public string Release { get; set; } = "";
    public int Sequence { get; set; }
    public string ManifestId { get; set; } = "";
    public string Channel { get; set; } = "";
    public bool Complete { get; set; }
    /// <summary>
    /// Paths are matched case-insensitively, so "Data/A.bin" and "data/a.bin" share one entry.
    /// </summary>
    public Dictionary<string, InstalledFile> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Backups { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Highest manifest sequence seen per channel; a channel that offers an older one is refused.</summary>
    public Dictionary<string, int> SeenSequence { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
