/*
 * Supplies Velopack with launcher updates from a feed whose package list must pass a signature
 * check before Velopack sees it. Manager builds the UpdateManager on the content URL's launcher
 * folder. GetReleaseFeed fetches the list and its .sig and throws on a missing or failing
 * signature. Package downloads pass unchanged to a SimpleWebSource on the same base URL.
 */
using System.Net.Http;
using System.Text;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace MM2KLauncher.Core;

// Velopack's update source for the signed feed: the package list is checked
// against the signing key before it is used. Package downloads go through
// Velopack's own web source.
public sealed class SignedFeedSource : IUpdateSource
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly string _baseUrl;
    private readonly SimpleWebSource _packages;

    public SignedFeedSource(string baseUrl)
    {
        // Trimmed so the slash added before each file name is never doubled.
        _baseUrl = baseUrl.TrimEnd('/');
        _packages = new SimpleWebSource(_baseUrl);
    }

    public static UpdateManager Manager(Config config) =>
        new(new SignedFeedSource(config.ContentUrl + "/launcher"));

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string? appId,
        string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        // An empty channel falls back to win, giving releases.win.json; channel beta reads
        // releases.beta.json.
        var name = "releases." + (string.IsNullOrEmpty(channel) ? "win" : channel) + ".json";
        var feed = await Http.GetByteArrayAsync(_baseUrl + "/" + name);
        string sig;
        try { sig = await Http.GetStringAsync(_baseUrl + "/" + name + ".sig"); }
        catch (HttpRequestException) { throw new LauncherException("The launcher update list has no signature; not updating."); }
        // The bytes checked here are exactly the ones decoded below, so nothing outside the check
        // is parsed.
        if (!Signing.IsSigned(feed, sig))
            throw new LauncherException("The launcher update list isn't signed by the MM2K release key; not updating.");
        return VelopackAssetFeed.FromJson(Encoding.UTF8.GetString(feed));
    }

    public Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry,
        string localFile, Action<int> progress, CancellationToken cancelToken = default) =>
        _packages.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
}
