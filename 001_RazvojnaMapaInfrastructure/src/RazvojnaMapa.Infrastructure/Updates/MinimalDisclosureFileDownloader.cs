/*
 * Wraps the Velopack HTTP downloader so that each URL first goes through StripQuery, which accepts
 * only absolute HTTPS addresses and cuts them down to scheme, host and path before the inner
 * downloader sees them. Headers, timeout, progress and cancellation are passed through unchanged.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Velopack.Sources;

namespace RazvojnaMapa.Infrastructure.Updates;

/// <summary>
/// HTTPS downloader that removes the query and fragment from every requested URL and
/// refuses any scheme other than HTTPS.
/// </summary>
internal sealed class MinimalDisclosureFileDownloader : IFileDownloader
{
    readonly HttpClientFileDownloader _inner = new();

    public Task DownloadFile(
        string url,
        string targetFile,
        Action<int> progress,
        IDictionary<string, string>? headers = null,
        double timeout = 30,
        CancellationToken cancelToken = default) =>
        _inner.DownloadFile(
            StripQuery(url),
            targetFile,
            progress,
            headers,
            timeout,
            cancelToken);

    public Task<byte[]> DownloadBytes(
        string url,
        IDictionary<string, string>? headers = null,
        double timeout = 30) =>
        _inner.DownloadBytes(StripQuery(url), headers, timeout);

    public Task<string> DownloadString(
        string url,
        IDictionary<string, string>? headers = null,
        double timeout = 30) =>
        _inner.DownloadString(StripQuery(url), headers, timeout);

    static string StripQuery(string url)
    {
        // A relative or malformed URL throws here, before any download starts.
        var uri = new Uri(url, UriKind.Absolute);

        // Uri stores the scheme in lower case, so an upper-case HTTPS scheme still passes this
        // comparison.
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("Update downloads require HTTPS.");
        }

        // GetLeftPart with Path drops both the query and the fragment and keeps everything up to
        // the end of the path.
        return uri.GetLeftPart(UriPartial.Path);
    }
}
