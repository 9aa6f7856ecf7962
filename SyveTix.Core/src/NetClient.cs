/*
 * Fetches bytes over the network under one policy: the caller's on/off switch, HTTPS, a host
 * allow-list and a size cap. GetAsync runs Check first, counts the request, then sends it reading
 * headers only. It rejects a failed status and any declared length over MaxBytes, then copies the
 * body in chunks until the running total would pass the cap. Every rejection is a NetException
 * carrying its Failure.
 */
using System.Net;

namespace SyveTix.Core;

/// <summary>Fetches from the network under one policy: an allow-list of hosts, HTTPS only, size-capped.</summary>
public sealed class NetClient
{
    public enum Failure { Disabled, Insecure, HostNotAllowed, BadStatus, TooLarge }
    /// <summary>
    /// Status is 0 for every failure except BadStatus, which carries the HTTP status code.
    /// </summary>
    public sealed class NetException(Failure f, int status) : Exception(f.ToString()) { public Failure Failure { get; } = f; public int Status { get; } = status; }

    /// <summary>The complete list of hosts this client will talk to.</summary>
    public static readonly IReadOnlySet<string> AllowedHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "api.open-meteo.com", "geocoding-api.open-meteo.com", "api.coingecko.com",
    };

    public const int MaxBytes = 2_000_000;

    readonly HttpClient _http;
    /// <summary>
    /// Read anew on each GetAsync call, so a changed setting applies from the next request on.
    /// </summary>
    readonly Func<bool> _allowed;
    /// <summary>Every request, ever.</summary>
    public int RequestsSent { get; private set; }

    public NetClient(Func<bool> allowed, HttpMessageHandler? handler = null)
    {
        _allowed = allowed;
        // The default handler sends no cookies and does not follow redirects, so a 3xx response
        // fails as BadStatus instead of leading to another host.
        handler ??= new SocketsHttpHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SyveTix");
    }

    /// <summary>The policy, kept pure so tests pin it.</summary>
    public static void Check(Uri url, bool allowed)
    {
        if (!allowed) throw new NetException(Failure.Disabled, 0);
        if (url.Scheme != Uri.UriSchemeHttps) throw new NetException(Failure.Insecure, 0);
        if (!AllowedHosts.Contains(url.Host)) throw new NetException(Failure.HostNotAllowed, 0);
    }

    public async Task<byte[]> GetAsync(Uri url, CancellationToken ct = default)
    {
        Check(url, _allowed());
        // Counted after Check passes but before sending, so requests that later fail are included.
        RequestsSent++;
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoStore = true, NoCache = true };
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw new NetException(Failure.BadStatus, (int)resp.StatusCode);
        // With no Content-Length header the pattern is false, and only the loop below enforces the
        // cap.
        if (resp.Content.Headers.ContentLength is > MaxBytes) throw new NetException(Failure.TooLarge, 0);
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so a body of exactly MaxBytes passes; 1,990,000 buffered
            // plus a 16,384-byte chunk throws.
            if (buffer.Length + read > MaxBytes) throw new NetException(Failure.TooLarge, 0);
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
