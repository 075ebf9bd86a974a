/*
 * Talks to the update service and content host over one shared HttpClient. CheckInvite tests an
 * invite code, and Latest turns a channel name into a pointer and a manifest, checking hashes,
 * signatures and matching release numbers. Chunk then downloads and checks single content pieces.
 * Only channel and invite requests carry the invite as a bearer token. GetBytes holds the network
 * retry loop behind manifest and chunk downloads, and Chunk adds its own retry loop for pieces
 * that fail their checks.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZstdSharp;

namespace MM2KLauncher.Core;

public sealed class UpdateClient : IDisposable
{
    private readonly Config _config;
    private readonly HttpClient _http;

    public UpdateClient(Config config)
    {
        _config = config;
        // Automatic decompression is off, so response bytes are exactly the stored bytes that
        // Chunk compares with StoredSize before it runs zstd itself.
        _http = new HttpClient(new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 32,
            AutomaticDecompression = DecompressionMethods.None,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        })
        {
            // A request that runs past this timeout fails with TaskCanceledException, which
            // GetBytes retries while the caller's token is not cancelled.
            Timeout = TimeSpan.FromSeconds(120),
        };
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("MM2KLauncher", AppInfo.Version));
    }

    private HttpRequestMessage Request(string url, bool withInvite)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The header is added only when the caller asks for it and the configured code isn't
        // blank, and the code is trimmed first.
        if (withInvite && !string.IsNullOrWhiteSpace(_config.InviteCode))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.InviteCode.Trim());
        }
        return request;
    }

    /// Returns display name and channels, or null when the code is wrong.
    public async Task<(string Name, List<string> Channels)?> CheckInvite(string code, CancellationToken ct)
    {
        // Sends the given code, not the configured one, so a code can be checked before it is
        // stored.
        using var request = new HttpRequestMessage(HttpMethod.Get, _config.ServiceUrl + "/v1/invite");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", code.Trim());
        using var response = await _http.SendAsync(request, ct);
        // A 403 means the code was rejected and gives null. Other error statuses throw from
        // EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // If "channels" or "name" is missing, GetProperty throws. A null name becomes an empty
        // string.
        var channels = json.RootElement.GetProperty("channels").EnumerateArray()
            .Select(c => c.GetString()!).ToList();
        return (json.RootElement.GetProperty("name").GetString() ?? "", channels);
    }

    /// <summary>
    /// Steps run in order: fetch the pointer, check the hash format, fetch the manifest by hash,
    /// call Signing.Verify, and compare its sequence and release. Then it checks the signature on
    /// the info text and compares channel, release and sequence again.
    /// </summary>
    public async Task<(ChannelPointer Pointer, Manifest Manifest)> Latest(string channel, CancellationToken ct)
    {
        ChannelPointer pointer;
        using (var request = Request(_config.ServiceUrl + "/v1/channel/" + Uri.EscapeDataString(channel), withInvite: true))
        using (var response = await Send(request, ct))
        {
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new LauncherException($"The {channel} channel needs a valid invite code.");
            }
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new NoReleaseException($"There is no {channel} release yet.");
            }
            response.EnsureSuccessStatusCode();
            pointer = JsonSerializer.Deserialize<ChannelPointer>(await response.Content.ReadAsStringAsync(ct))
                ?? throw new LauncherException("The update service sent an empty answer.");
        }

        // The hash must be exactly 64 lowercase hex characters before it goes into a URL path, so
        // an uppercase hash is rejected here.
        if (!Regex.IsMatch(pointer.ManifestSha256, "^[0-9a-f]{64}$"))
        {
            throw new LauncherException("The update service sent a malformed channel.");
        }

        var bytes = await GetBytes($"{_config.ContentUrl}/manifests/{pointer.ManifestSha256}.json", ct);
        Signing.Verify(bytes, pointer.ManifestSha256, pointer.Signature);
        var manifest = Manifest.Parse(pointer.ManifestSha256, bytes);
        // This stops a pointer from pairing one release number with another release's manifest.
        if (manifest.Sequence != pointer.Sequence || manifest.Release != pointer.Release)
        {
            throw new LauncherException("The channel and its release disagree. Nothing was installed.");
        }

        var info = System.Text.Encoding.UTF8.GetBytes(pointer.Info);
        // Empty info is rejected before its signature is checked.
        if (pointer.Info.Length == 0 || !Signing.IsSigned(info, pointer.InfoSignature))
        {
            throw new LauncherException("The channel's release info isn't signed by the MM2K release key. Nothing was installed.");
        }
        // If the JSON is null, a default ReleaseInfo is used, and it must still pass the
        // comparisons below.
        pointer.Details = JsonSerializer.Deserialize<ReleaseInfo>(info) ?? new ReleaseInfo();
        if (pointer.Details.Channel != channel
            || pointer.Details.Release != manifest.Release
            || pointer.Details.Sequence != manifest.Sequence)
        {
            throw new LauncherException("The channel's release info belongs to another release. Nothing was installed.");
        }
        return (pointer, manifest);
    }

    private async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            // The call returns once headers arrive. The body is read later, while the caller's
            // using block keeps the response open.
            return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException http)
        {
            throw new LauncherException($"Can't reach the update service ({http.Message}).");
        }
    }

    // Retries transient failures with backoff so a dropped connection
    // does not fail the whole update.
    private async Task<byte[]> GetBytes(string url, CancellationToken ct)
    {
        // There are up to six attempts, with delays of 2, 4, 8, 16 and then 30 seconds (2^5 = 32
        // is capped at 30). A 403 or 404 throws LauncherException, which the filter doesn't match,
        // so it is never retried.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var response = await _http.GetAsync(url, ct);
                if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
                {
                    throw new LauncherException($"The update service is missing a file of this release ({response.StatusCode}).");
                }
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync(ct);
            }
            catch (Exception e) when ((e is HttpRequestException or TaskCanceledException or IOException)
                && !ct.IsCancellationRequested && attempt < 6)
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, attempt))), ct);
            }
        }
    }

    /// Downloads one chunk and verifies its stored size and its raw sha256.
    public async Task<byte[]> Chunk(Chunk chunk, Action<long> onDownloaded, CancellationToken ct)
    {
        // Chunks sit in a folder named after the first two hash characters, so a hash starting
        // "ab" is fetched from /chunks/ab/.
        var url = $"{_config.ContentUrl}/chunks/{chunk.Hash[..2]}/{chunk.Hash}";
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var packed = await GetBytes(url, ct);
                // Bytes are reported before the checks, so a piece that fails and is fetched again
                // is counted each time.
                onDownloaded(packed.LongLength);
                if (packed.Length != chunk.StoredSize)
                {
                    throw new InvalidDataException("size");
                }
                byte[] raw;
                if (chunk.Raw)
                {
                    raw = packed;
                }
                else
                {
                    using var decompressor = new Decompressor();
                    // The checked cast throws OverflowException when Size is larger than
                    // int.MaxValue.
                    raw = decompressor.Unwrap(packed, checked((int)chunk.Size)).ToArray();
                }
                // The lowercase hex digest must equal Hash exactly, so a Hash stored in uppercase
                // never matches.
                if (raw.Length != chunk.Size || Convert.ToHexStringLower(SHA256.HashData(raw)) != chunk.Hash)
                {
                    throw new InvalidDataException("hash");
                }
                return raw;
            }
            catch (Exception e) when (e is InvalidDataException or ZstdException && attempt < 4)
            {
                await Task.Delay(TimeSpan.FromSeconds(attempt), ct);
            }
            catch (Exception e) when (e is InvalidDataException or ZstdException)
            {
                throw new LauncherException($"A downloaded piece kept failing its check ({chunk.Hash[..12]}). Try again later.");
            }
            catch (HttpRequestException http)
            {
                throw new LauncherException($"Download failed ({http.Message}). Your progress is kept; try again.");
            }
        }
    }

    public void Dispose() => _http.Dispose();
}
