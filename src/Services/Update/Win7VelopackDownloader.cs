/*
 * Implements Velopack's downloader contract by sending every fetch through RawHttpsClient.GetAsync
 * and raising HttpRequestException for any status outside 200–299, so Velopack sees a failed
 * download rather than an error page.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Velopack.Sources;
using welretec.Services.Tls;

namespace welretec.Services.Update;

// Uses the raw HTTPS transport (Services.Tls.RawHttpsClient) and NOT HttpClient +
// WinHttpHandler, which wedges Velopack's downloads into timeout on Win7.
public class Win7VelopackDownloader : IFileDownloader
{
    public async Task DownloadFile(string url, string targetFile, Action<int>? progress,
        IDictionary<string, string>? headers = null, double timeout = 30, CancellationToken cancelToken = default)
    {
        var res = await RawHttpsClient.GetAsync(url);
        if (!res.IsSuccess) throw new HttpRequestException($"HTTP {res.StatusCode} fetching {url}");
        // The whole response is already in memory as BodyBytes, so the file is written in one
        // call, and the token applies only to this write.
        await System.IO.File.WriteAllBytesAsync(targetFile, res.BodyBytes, cancelToken);
        // Progress is reported once, as 100, after the file is written.
        progress?.Invoke(100);
    }

    public async Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers = null, double timeout = 30)
    {
        var res = await RawHttpsClient.GetAsync(url);
        if (!res.IsSuccess) throw new HttpRequestException($"HTTP {res.StatusCode} fetching {url}");
        return res.BodyBytes;
    }

    public async Task<string> DownloadString(string url, IDictionary<string, string>? headers = null, double timeout = 30)
    {
        var res = await RawHttpsClient.GetAsync(url);
        if (!res.IsSuccess) throw new HttpRequestException($"HTTP {res.StatusCode} fetching {url}");
        // Returns the decoded Body text, not BodyBytes.
        return res.Body;
    }
}
