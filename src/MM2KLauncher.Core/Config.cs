using System.Text.Json;

namespace MM2KLauncher.Core;

/// <summary>The launcher's settings, kept as JSON in %LOCALAPPDATA%\MM2KLauncher\config.json.</summary>
public sealed class Config
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MM2KLauncher", "config.json");

    /// <summary>Base address of the update service's API (/v1/...).</summary>
    public string ServiceUrl { get; set; } = "";
    /// <summary>Base address of the content store (/manifests/..., /chunks/..., /launcher).</summary>
    public string ContentUrl { get; set; } = "";
    public string InviteCode { get; set; } = "";
    public string Channel { get; set; } = "stable";
    public string? GameDir { get; set; }
    /// <summary>How many pieces download at once.</summary>
    public int Downloads { get; set; } = 8;

    public bool Configured => !string.IsNullOrWhiteSpace(ServiceUrl) && !string.IsNullOrWhiteSpace(ContentUrl);

    // A missing or unreadable file gives the defaults: the launcher still starts and says what is missing.
    public static Config Load()
    {
        try { return JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
