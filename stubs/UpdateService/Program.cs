// Stand-in for the MM2K update service, which can't be had here: a publisher that turns a folder into a signed
// release (pieces, manifest, release info, channel pointer) in a content folder, and a server that answers the
// launcher's requests from that folder on 127.0.0.1. It signs with the development key beside it, whose public
// half the launcher embeds.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MM2KLauncher.Core;
using ZstdSharp;

namespace MM2KLauncher.UpdateService;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Options take the values that follow them: --build A B and --build A --build B both give two builds.
        var pairs = new List<(string Key, string Value)>();
        string? key = null;
        foreach (var arg in args.Skip(1))
            if (arg.StartsWith("--")) key = arg[2..];
            else if (key is not null) pairs.Add((key, arg));
        var options = pairs.ToLookup(p => p.Key, p => p.Value);
        string One(string name, string fallback = "") => options[name].LastOrDefault() ?? fallback;

        switch (args.FirstOrDefault())
        {
            case "publish" when args.Length > 1:
                var pointer = Publisher.Publish(args[1], One("content"), One("channel", "stable"), One("release"),
                    int.Parse(One("sequence", "1")), options["build"],
                    options["config"], One("min-launcher"), One("notes"));
                Console.WriteLine($"Published {pointer.Release} (sequence {pointer.Sequence}) to {pointer.Channel}.");
                return 0;
            case "serve":
                using (var server = new Server(One("content"), int.Parse(One("port", "5080"))))
                {
                    Console.WriteLine($"Serving {One("content")} at {server.Url}; Ctrl+C stops.");
                    await Task.Delay(Timeout.Infinite);
                }
                return 0;
            case "sign" when args.Length > 1:
                File.WriteAllText(args[1] + ".sig", Publisher.Sign(File.ReadAllBytes(args[1])));
                return 0;
            default:
                Console.Error.WriteLine("""
                    usage: publish <folder> --content <dir> --channel <name> --release <version> --sequence <n>
                                   --build <BUILD>... [--config <path in the release>]... [--min-launcher <version>] [--notes <text>]
                           serve --content <dir> [--port 5080]
                           sign <file>
                    """);
                return 2;
        }
    }
}

public static class Publisher
{
    const int PieceSize = 1024 * 1024;

    static readonly Lazy<ECDsa> Key = new(() =>
    {
        using var reader = new StreamReader(typeof(Publisher).Assembly.GetManifestResourceStream("release_private_key.pem")!);
        var key = ECDsa.Create();
        key.ImportFromPem(reader.ReadToEnd());
        return key;
    });

    public static string Sign(byte[] data) => Convert.ToBase64String(
        Key.Value.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>Publishes every file under <paramref name="folder"/> as the channel's new release.</summary>
    public static ChannelPointer Publish(string folder, string content, string channel, string release, int sequence,
        IEnumerable<string> builds, IEnumerable<string> configs, string minLauncher = "", string notes = "")
    {
        using var compressor = new Compressor();
        var files = new List<object>();
        foreach (var full in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var data = File.ReadAllBytes(full);
            var chunks = new List<object[]>();
            for (var at = 0; at < data.Length; at += PieceSize)
            {
                var piece = data[at..Math.Min(data.Length, at + PieceSize)];
                var hash = Sha256(piece);
                var packed = compressor.Wrap(piece).ToArray();
                var raw = packed.Length >= piece.Length;
                var stored = Path.Combine(content, "chunks", hash[..2], hash);
                Directory.CreateDirectory(Path.GetDirectoryName(stored)!);
                File.WriteAllBytes(stored, raw ? piece : packed);
                chunks.Add(raw ? [hash, piece.Length, piece.Length, "raw"] : [hash, piece.Length, packed.Length]);
            }
            var path = Path.GetRelativePath(folder, full).Replace('\\', '/');
            files.Add(new { path, size = data.Length, sha256 = Sha256(data), config = configs.Contains(path), chunks });
        }

        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { format = 1, release, sequence, game = new { builds }, files });
        var id = Sha256(manifest);
        Directory.CreateDirectory(Path.Combine(content, "manifests"));
        File.WriteAllBytes(Path.Combine(content, "manifests", id + ".json"), manifest);

        // The changelog grows release by release: this one's entry ahead of the channel's earlier ones.
        var pointerFile = Path.Combine(content, "channels", channel + ".json");
        var earlier = File.Exists(pointerFile)
            ? JsonSerializer.Deserialize<ReleaseInfo>(JsonSerializer.Deserialize<ChannelPointer>(File.ReadAllText(pointerFile))!.Info)!.Changelog
            : [];
        var info = JsonSerializer.Serialize(new ReleaseInfo
        {
            Sequence = sequence, Channel = channel, Release = release, MinLauncher = minLauncher,
            Changelog = [new ChangelogEntry { Release = release, Date = DateTime.UtcNow.ToString("yyyy-MM-dd"), Notes = notes }, .. earlier],
        });
        var pointer = new ChannelPointer
        {
            Sequence = sequence, Channel = channel, Release = release, Manifest = $"manifests/{id}.json",
            ManifestSha256 = id, Signature = Sign(manifest), Info = info, InfoSignature = Sign(Encoding.UTF8.GetBytes(info)),
            Published = DateTime.UtcNow.ToString("o"),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(pointerFile)!);
        File.WriteAllText(pointerFile, JsonSerializer.Serialize(pointer));
        return pointer;
    }
}

/// <summary>Answers the launcher's requests from a content folder, on 127.0.0.1 only.</summary>
public sealed class Server : IDisposable
{
    readonly string _content;
    readonly HttpListener _listener = new();

    public string Url { get; }

    /// <param name="port">0 takes a free port.</param>
    public Server(string content, int port = 0)
    {
        _content = Path.GetFullPath(content);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(Accept);
    }

    async Task Accept()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        try
        {
            var (status, body) = Route(context.Request);
            response.StatusCode = status;
            response.OutputStream.Write(body);
        }
        catch (Exception e) when (e is HttpListenerException or IOException) { }   // the launcher hung up
    }

    (int Status, byte[] Body) Route(HttpListenerRequest request)
    {
        var path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
        var code = request.Headers["Authorization"] is { } auth && auth.StartsWith("Bearer ") ? auth[7..].Trim() : "";
        var invites = File.Exists(Path.Combine(_content, "invites.json"))
            ? JsonSerializer.Deserialize<Dictionary<string, Invite>>(File.ReadAllText(Path.Combine(_content, "invites.json")))!
            : [];
        var invite = invites.GetValueOrDefault(code);

        if (path == "/v1/invite")
            return invite is null ? (403, []) : (200, JsonSerializer.SerializeToUtf8Bytes(invite));

        if (Regex.Match(path, "^/v1/channel/([A-Za-z0-9_-]+)$") is { Success: true } channel)
        {
            var name = channel.Groups[1].Value;
            if (name != "stable" && invite?.Channels.Contains(name) != true) return (403, []);
            return Read(Path.Combine("channels", name + ".json"));
        }

        // The content store: published files only, never what lies beside them (the invites).
        return Regex.IsMatch(path, "^/(manifests|chunks|launcher)/") ? Read(path[1..]) : (404, []);
    }

    (int, byte[]) Read(string relative)
    {
        var full = Path.GetFullPath(Path.Combine(_content, relative));
        return full.StartsWith(_content + Path.DirectorySeparatorChar) && File.Exists(full) ? (200, File.ReadAllBytes(full)) : (404, []);
    }

    public void Dispose() => _listener.Close();

    sealed record Invite(
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("channels")] List<string> Channels);
}
