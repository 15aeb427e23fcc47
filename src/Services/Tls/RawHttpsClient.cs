/*
 * Sends HTTP requests over HTTPS and returns status, headers, cookies and body as an HttpResponse.
 * On Windows 10 and later, and on any non-Windows platform, it uses a shared HttpClient; on older
 * Windows it writes HTTP/1.1 by hand over a BouncyCastle TLS 1.2 stream. Every public helper
 * funnels into RequestAsync, which picks the path. On the BouncyCastle path, requests are
 * serialized per host:port:root-set key, and each call reuses a pooled keep-alive connection or
 * opens a new one. It then parses the status line, the headers and a chunked, Content-Length or
 * read-to-close body. The server certificate must chain to one of the bundled roots and match the
 * requested host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace welretec.Services.Tls;

/// <summary>
/// Raw TLS HTTPS 클라이언트.
/// Windows 7/8.x: BouncyCastle TLS 1.2
/// Windows 10+: System.Net.Http.HttpClient (S-Channel)
/// </summary>
public static class RawHttpsClient
{
    // 연결별 요청 직렬화 — 커넥션 풀 동시 접근 시 읽기 오염 방지
    private static readonly Dictionary<string, object> ConnLocks = new();

    /// <summary>
    /// Returns one lock object per key, creating it on first use under a lock on the dictionary
    /// itself. No entry is ever removed, so each distinct key keeps the same object for the life of
    /// the process.
    /// </summary>
    private static object GetConnLock(string key)
    {
        lock (ConnLocks)
        {
            if (!ConnLocks.TryGetValue(key, out var l)) { l = new object(); ConnLocks[key] = l; }
            return l;
        }
    }

    /// <summary>
    /// Check if running on Windows 7/8.x (needs BouncyCastle TLS).
    /// </summary>
    public static bool NeedsBouncyCastle =>
        Environment.OSVersion.Platform == PlatformID.Win32NT &&
        Environment.OSVersion.Version < new Version(10, 0);

    /// <summary>
    /// Make a raw HTTP POST with form-urlencoded body.
    /// Uses SChannel (HttpClient) on Win10+ or BouncyCastle TLS on Win7/8.x.
    /// </summary>
    public static Task<HttpResponse> PostFormAsync(string url, Dictionary<string, string> formData, Dictionary<string, string>? headers = null)
    {
        // Keys and values are percent-encoded, so {"a b": "x&y"} becomes "a%20b=x%26y"; spaces
        // become %20, not '+'.
        var formBody = string.Join("&", formData.Select(kv =>
            Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        // Copies the caller's headers so their dictionary is not changed. The indexer assignment
        // runs after the copy and overrides any Content-Type the caller supplied.
        var h = new Dictionary<string, string>(headers ?? new Dictionary<string, string>())
        { ["Content-Type"] = "application/x-www-form-urlencoded" };
        return RequestAsync("POST", url, h, Encoding.UTF8.GetBytes(formBody));
    }

    /// <summary>GET 요청. Win7/8.x는 BouncyCastle TLS, Win10+ 는 SChannel.</summary>
    public static Task<HttpResponse> GetAsync(string url, Dictionary<string, string>? headers = null,
        IReadOnlyList<X509Certificate>? trustedRootsOverride = null)
        => RequestAsync("GET", url, headers, trustedRootsOverride: trustedRootsOverride);

    /// <summary>POST 요청. Win7/8.x는 BouncyCastle TLS, Win10+ 는 SChannel.</summary>
    public static Task<HttpResponse> PostAsync(string url, Dictionary<string, string>? headers = null, string? body = null)
        => RequestAsync("POST", url, headers, body != null ? Encoding.UTF8.GetBytes(body) : null);

    /// <summary>PUT 요청.</summary>
    public static Task<HttpResponse> PutAsync(string url, Dictionary<string, string>? headers = null, string? body = null)
        => RequestAsync("PUT", url, headers, body != null ? Encoding.UTF8.GetBytes(body) : null);

    /// <summary>DELETE 요청.</summary>
    public static Task<HttpResponse> DeleteAsync(string url, Dictionary<string, string>? headers = null)
        => RequestAsync("DELETE", url, headers);

    /// <summary>바이트 body로 POST.</summary>
    public static Task<HttpResponse> PostBytesAsync(string url, byte[] body, Dictionary<string, string>? headers = null)
        => RequestAsync("POST", url, headers, body);

    // Generic HTTPS request (GET, POST, PUT, DELETE)
    // Windows 7/8.x: BouncyCastle TLS 1.2
    // Windows 10+: .NET HttpClient + S-Channel
    private static async Task<HttpResponse> RequestAsync(string method, string url,
        Dictionary<string, string>? headers = null, byte[]? bodyBytes = null,
        IReadOnlyList<X509Certificate>? trustedRootsOverride = null)
    {
        // On this path trustedRootsOverride is ignored, and certificate validation is left to
        // HttpClient and the system.
        if (!NeedsBouncyCastle)
            return await RequestViaSChannel(method, url, headers, bodyBytes);

        // A null override falls back to DefaultRoots, the same set RequestViaBouncyCastle would
        // choose.
        return await RequestViaBouncyCastle(method, url, headers, bodyBytes,
            trustedRootsOverride ?? DefaultRoots);
    }

    // ── S-Channel 경로 (Windows 10+) ────────────────────────────────────────
    private static async Task<HttpResponse> RequestViaSChannel(string method, string url,
        Dictionary<string, string>? headers = null, byte[]? bodyBytes = null)
    {
        var req = new HttpRequestMessage(new HttpMethod(method), url);
        // Content headers such as Content-Type are not accepted on request headers, so
        // TryAddWithoutValidation leaves them out here; Content-Type is set on the content below
        // instead.
        if (headers != null)
            foreach (var (k, v) in headers) req.Headers.TryAddWithoutValidation(k, v);
        if (bodyBytes != null)
        {
            var content = new ByteArrayContent(bodyBytes);
            // Content-Type comes from the caller's headers, or octet-stream if absent. With no
            // body, no content is attached and any caller Content-Type is dropped.
            content.Headers.TryAddWithoutValidation(
                "Content-Type", headers?.GetValueOrDefault("Content-Type") ?? "application/octet-stream");
            req.Content = content;
        }

        // Non-success status codes do not throw here; the code is returned as-is, subject to the
        // client's 30-second timeout.
        var resp = await SChannelClient.Value.SendAsync(req);
        var bodyBytesOut = await resp.Content.ReadAsByteArrayAsync();
        // The body is always decoded as UTF-8, whatever charset the response declares.
        var body = Encoding.UTF8.GetString(bodyBytesOut);

        var setCookies = new List<string>();
        // Cookies are kept as separate entries because the merged header map below joins repeated
        // values with ", ".
        if (resp.Headers.TryGetValues("Set-Cookie", out var sc))
            setCookies.AddRange(sc);

        var respHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in resp.Headers) respHeaders[kv.Key] = string.Join(", ", kv.Value);
        // Content headers are merged after response headers, so a name present in both keeps the
        // content header's value.
        foreach (var kv in resp.Content.Headers) respHeaders[kv.Key] = string.Join(", ", kv.Value);
        return new HttpResponse { StatusCode = (int)resp.StatusCode, Body = body, BodyBytes = bodyBytesOut, Headers = respHeaders, SetCookies = setCookies };
    }

    // ── BouncyCastle TLS 1.2 경로 (Windows 7/8.x) ──────────────────────────────
    private static Task<HttpResponse> RequestViaBouncyCastle(string method, string url,
        Dictionary<string, string>? headers = null, byte[]? bodyBytes = null,
        IReadOnlyList<X509Certificate>? trustedRoots = null)
    {
        var uri  = new Uri(url);
        var host = uri.Host;
        // For an https URL with no explicit port, Uri.Port is already 443, so the fallback only
        // applies when the port is not positive.
        var port = uri.Port > 0 ? uri.Port : 443;
        var path = uri.PathAndQuery;

        AppLogger.Info("TLS", $"{method} {host}{path} via BouncyCastle TLS 1.2");
        var roots = trustedRoots ?? DefaultRoots;
        // This key must equal the one built in GetOrCreateConnection so that later pool updates
        // and removals hit the same entry.
        var connKey = $"{host}:{port}:{RootsFingerprint(roots)}";
        // Only one request at a time runs per connection key, so two callers never interleave
        // bytes on one pooled stream. The whole exchange is synchronous inside this lock and is
        // returned via Task.FromResult.
        lock (GetConnLock(connKey))
        {

        try
        {
            var stream = GetOrCreateConnection(host, port, roots);

            var reqSb = new StringBuilder();
            // Host is always sent. Content-Length is added only when there is a body, and
            // keep-alive asks the server to leave the socket open for the pool.
            reqSb.Append($"{method} {path} HTTP/1.1\r\n");
            reqSb.Append($"Host: {host}\r\n");
            if (headers != null)
                foreach (var (k, v) in headers) reqSb.Append($"{k}: {v}\r\n");
            if (bodyBytes != null)
                reqSb.Append($"Content-Length: {bodyBytes.Length}\r\n");
            reqSb.Append("Connection: keep-alive\r\n\r\n");

            // Non-ASCII characters in the method, path or header values are replaced with '?' by
            // the ASCII encoder.
            var reqBytes = Encoding.ASCII.GetBytes(reqSb.ToString());
            stream.Write(reqBytes, 0, reqBytes.Length);
            if (bodyBytes != null) stream.Write(bodyBytes, 0, bodyBytes.Length);
            stream.Flush();

            // 헤더 전체 수신 (\r\n\r\n 까지)
            var raw       = ReadUntilHeaderEnd(stream);
            // The header bytes exclude the terminating blank line, so the last header has no
            // trailing CRLF.
            var headerStr = Encoding.ASCII.GetString(raw);

            var hdrEnd = headerStr.IndexOf("\r\n", StringComparison.Ordinal);
            // A pooled socket that the server already closed yields no bytes here. Throwing sends
            // control to the catch below, which drops the pool entry.
            if (hdrEnd < 0)
                throw new IOException($"HTTP 응답 status line 없음 — 끊긴 keep-alive 연결로 추정 ({raw.Length} bytes)");
            // "HTTP/1.1 200 OK" splits into at most three parts, giving 200. A non-numeric code
            // makes int.Parse throw into the same catch.
            var statusParts = headerStr[..hdrEnd].Split(' ', 3);
            var statusCode  = statusParts.Length >= 2 ? int.Parse(statusParts[1]) : 0;

            // 헤더 파싱
            var rHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var setCookiesList = new List<string>();
            // Skips the status line and ignores lines without a colon. For a repeated header the
            // last value wins, but every Set-Cookie value is also kept in setCookiesList.
            foreach (var line in headerStr.Split("\r\n").Skip(1))
            {
                var ci = line.IndexOf(':');
                if (ci >= 0)
                {
                    var hk = line[..ci].Trim();
                    var hv = line[(ci + 1)..].Trim();
                    rHeaders[hk] = hv;
                    if (hk.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
                        setCookiesList.Add(hv);
                }
            }
            var isChunked = rHeaders.TryGetValue("Transfer-Encoding", out var te) && te.Contains("chunked", StringComparison.OrdinalIgnoreCase);

            // body가 없는 상태코드(1xx/204/304)는 chunk/Content-Length 판정 없이 빈 본문.
            byte[] responseBodyBytes;
            // Bodies are read only for 2xx–5xx other than 204 and 304; for example, 100 and 304
            // give an empty body and read nothing more from the stream.
            if (!StatusHasBody(statusCode))
                responseBodyBytes = Array.Empty<byte>();
            else if (isChunked)
                responseBodyBytes = ReadChunkedBody(stream);
            else if (rHeaders.TryGetValue("Content-Length", out var cl2) && int.TryParse(cl2, out var cl))
            {
                // Reads exactly Content-Length bytes, leaving the stream positioned at the next
                // response for reuse.
                responseBodyBytes = new byte[cl];
                ReadExact(stream, responseBodyBytes, 0, cl);
            }
            else
            {
                // With neither chunked encoding nor a usable Content-Length, the body runs until
                // the server closes. That consumes the connection, so its pool entry is dropped.
                responseBodyBytes = ReadAllBytes(stream);
                lock (PoolLock) Pool.Remove(connKey);
            }
            // Trailing NUL characters are stripped from the string form only; BodyBytes keeps
            // them.
            var bodyStr = Encoding.UTF8.GetString(responseBodyBytes).TrimEnd('\0');

            // The following pool update refreshes lastUsed, so the 45-second idle check measures
            // from the end of this response. In the read-to-close case the entry is already gone
            // and nothing is updated.
            AppLogger.Info("TLS", $"Response: HTTP {statusCode}, body {bodyStr.Length} chars");

            // 최근 사용 시각 갱신
            lock (PoolLock)
                if (Pool.TryGetValue(connKey, out var p))
                    Pool[connKey] = (p.tcp, p.proto, p.stream, DateTime.UtcNow);

            return Task.FromResult(new HttpResponse { StatusCode = statusCode, Body = bodyStr, BodyBytes = responseBodyBytes, Headers = rHeaders, SetCookies = setCookiesList });
        }
        catch
        {
            // Any failure (TLS, I/O or parsing) removes the pooled entry so the next call on this
            // key reconnects, then rethrows the original exception.
            lock (PoolLock) Pool.Remove(connKey);
            throw;
        }
        }
    }

    // ── 신뢰 루트 식별 ────────────────────────────────────────────────────────
    // 커넥션 풀 키에 신뢰 루트 구성 포함 — 다른 신뢰 루트 set으로 생성된 풀 연결이
    // 재사용되지 않도록 분리
    private static string RootsFingerprint(IReadOnlyList<X509Certificate> trustedRoots)
        => string.Join("|", trustedRoots.Select(r => r.SubjectDN.ToString()));

    // ── KeepAlive 연결 풀 ──────────────────────────────────────────────────
    // BouncyCastle TLS 1.2 커넥션 풀 (동시 접근 보호)
    private static Stream GetOrCreateConnection(string host, int port,
        IReadOnlyList<X509Certificate> trustedRoots)
    {
        // Same key format as RequestViaBouncyCastle, so different root sets for one host get
        // separate connections.
        var key = $"{host}:{port}:{RootsFingerprint(trustedRoots)}";
        lock (PoolLock)
        {
            if (Pool.TryGetValue(key, out var pooled))
            {
                bool ok;
                try
                {
                    // A connection is reused only if it was used within MaxIdle, is still
                    // connected and is not half-closed. Poll returning readable with zero bytes
                    // available means the peer has closed or the socket has errored.
                    var idleExpired = DateTime.UtcNow - pooled.lastUsed > MaxIdle;
                    var half = pooled.tcp.Client.Poll(0, SelectMode.SelectRead) && pooled.tcp.Client.Available == 0;
                    ok = pooled.tcp.Connected && !idleExpired && !half;
                }
                catch { ok = false; }
                if (ok)
                    return pooled.stream;
                // The stale entry is closed best-effort; close errors are swallowed so a fresh
                // connection can still be made.
                try { pooled.proto.Close(); } catch { }
                try { pooled.tcp.Close(); } catch { }
                Pool.Remove(key);
            }
        }

        // Connect and handshake run outside PoolLock, so a slow host does not block pool access
        // for other keys. The 30-second timeouts govern later reads and writes, including the
        // handshake.
        var tcp = new TcpClient();
        tcp.Connect(host, port);
        tcp.ReceiveTimeout = 30_000;
        tcp.SendTimeout    = 30_000;

        // proto.Connect performs the TLS handshake. Certificate checks in ObnelorTlsAuth throw
        // from here, before anything is pooled.
        var tlsClient = new ObnelorTlsClient(host, trustedRoots);
        var proto = new TlsClientProtocol(tcp.GetStream(), new SecureRandom());
        proto.Connect(tlsClient);

        // Overwrites any entry under this key, which the stale check above has already removed.
        lock (PoolLock) Pool[key] = (tcp, proto, proto.Stream, DateTime.UtcNow);
        return proto.Stream;
    }

    // \r\n\r\n 검색
    private static byte[] ReadUntilHeaderEnd(Stream stream)
    {
        // Scans byte by byte for CRLF CRLF, so no body bytes are consumed past the header. This
        // leaves the stream positioned exactly at the body.
        using var buf = new MemoryStream();
        var target = new byte[] { 13, 10, 13, 10 }; // \r\n\r\n
        var matched = 0;

        while (true)
        {
            var b = stream.ReadByte();
            if (b < 0) break;

            buf.WriteByte((byte)b);

            if (b == target[matched])
            {
                matched++;
                if (matched == 4)
                {
                    var data = buf.ToArray();
                    var result = new byte[data.Length - 4];
                    Array.Copy(data, result, result.Length);
                    return result;
                }
            }
            else
            {
                // On a mismatch the match restarts at 1 if the byte is '\r'. For example,
                // "\r\n\r\r\n\r\n": the fourth byte '\r' resets matched to 1, and the next three
                // bytes complete the match.
                matched = (b == target[0]) ? 1 : 0;
            }
        }

        // The stream ended before a blank line, so everything read is returned (possibly empty);
        // the caller then checks it for a status line.
        return buf.ToArray();
    }

    private static byte[] ReadChunkedBody(Stream stream)
    {
        using var ms = new MemoryStream();
        while (true)
        {
            var sizeLine = ReadLine(stream);
            // Size lines are hex, so "1a" gives 26. A size of 0, or a line that does not parse
            // (for example, one with ";ext"), ends the loop.
            if (!int.TryParse(sizeLine, System.Globalization.NumberStyles.HexNumber, null, out var chunkSize) || chunkSize == 0) break;

            var chunk = new byte[chunkSize];
            ReadExact(stream, chunk, 0, chunkSize);
            ms.Write(chunk, 0, chunkSize);

            // Read trailing CRLF
            stream.ReadByte(); stream.ReadByte();
        }

        // Read final CRLF after 0-size chunk
        stream.ReadByte(); stream.ReadByte();
        // The two bytes read just above consume the CRLF after the zero-size chunk; a response
        // with trailer headers would leave those in the stream.
        return ms.ToArray();
    }

    /// <summary>
    /// Reads up to and including '\n', drops every '\r', and maps each byte directly to a char. End
    /// of stream returns what was read so far.
    /// </summary>
    private static string ReadLine(Stream stream)
    {
        var sb = new StringBuilder();
        while (true)
        {
            var b = stream.ReadByte();
            if (b < 0 || b == '\n') break;
            if (b != '\r') sb.Append((char)b);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked. A return of 0 means the peer
    /// closed early, and throws.
    /// </summary>
    private static void ReadExact(Stream stream, byte[] buffer, int offset, int count)
    {
        var read = 0;
        while (read < count)
        {
            var n = stream.Read(buffer, offset + read, count - read);
            if (n == 0) throw new IOException("Connection closed");
            read += n;
        }
    }

    /// <summary>
    /// For example, 100 → false, 200 → true, 204 → false, 304 → false, 404 → true.
    /// </summary>
    internal static bool StatusHasBody(int statusCode)
        => statusCode >= 200 && statusCode != 204 && statusCode != 304;

    // 본문 앞부분이 chunk 크기 줄(16진수 + CRLF)처럼 보이는지 판정
    private static bool LooksChunkedBytes(byte[] body)
    {
        if (body.Length < 3) return false;
        var i = Array.IndexOf(body, (byte)'\n');
        if (i < 2 || i > 10) return false;
        for (var j = 0; j < i; j++)
        {
            var c = body[j];
            if (c != '\r' && !(c is >= (byte)'0' and <= (byte)'9' or >= (byte)'a' and <= (byte)'f' or >= (byte)'A' and <= (byte)'F')) return false;
        }
        return true;
    }

    private static byte[] DecodeChunkedBytes(byte[] raw)
    {
        using var result = new MemoryStream();
        var idx = 0;
        while (idx < raw.Length)
        {
            var end = -1;
            for (var i = idx; i < raw.Length - 1; i++)
                if (raw[i] == (byte)'\r' && raw[i + 1] == (byte)'\n') { end = i; break; }
            if (end < 0 || !int.TryParse(Encoding.ASCII.GetString(raw, idx, end - idx).Trim(), System.Globalization.NumberStyles.HexNumber, null, out var size) || size == 0) break;
            var dataStart = end + 2;
            var available = Math.Min(size, raw.Length - dataStart);
            result.Write(raw, dataStart, available);
            idx = dataStart + size + 2; // skip \r\n after data
        }
        return result.ToArray();
    }

    private static byte[] ReadAllBytes(Stream stream)
    {
        using var ms = new MemoryStream();
        var tmp = new byte[8192];
        int n;
        while ((n = stream.Read(tmp, 0, tmp.Length)) > 0)
            ms.Write(tmp, 0, n);
        return ms.ToArray();
    }

    private static int FindBytes(byte[] haystack, byte[] needle)
    {
        for (var i = 0; i <= haystack.Length - needle.Length; i++)
        {
            var found = true;
            for (var j = 0; j < needle.Length; j++)
                if (haystack[i + j] != needle[j]) { found = false; break; }
            if (found) return i;
        }
        return -1;
    }

    // 번들 루트 CA 인증서 — 리소스에서 직접 로드 (Windows 스토어 루트에 의존하지 않음)
    private static readonly X509Certificate AmazonRootCA1 = LoadBundledCert("AmazonRootCA1.cer");
    /// <summary>
    /// Static initializers run in textual order, so both certificates are loaded before
    /// ImageTrustRoots and DefaultRoots are built from them below.
    /// </summary>
    private static readonly X509Certificate GTSRootR1     = LoadBundledCert("GTSRootR1.cer");

    /// <summary>
    /// 이미지(PNG) HTTPS 다운로드 전용 신뢰 루트 (GTS Root R1 + AmazonRootCA1).
    /// 기본 요청은 AmazonRootCA1만 신뢰한다.
    /// </summary>
    public static IReadOnlyList<X509Certificate> ImageTrustRoots { get; } =
        new[] { GTSRootR1, AmazonRootCA1 };

    /// <summary>
    /// Because the roots' subject names form part of the pool key, default requests and image
    /// requests never share a pooled connection.
    /// </summary>
    private static readonly IReadOnlyList<X509Certificate> DefaultRoots =
        new[] { AmazonRootCA1 };

    // Re-use Certificate parser to convert raw DER bytes -> X509Certificate
    private static X509Certificate LoadBundledCert(string resourceName)
    {
        // The resource name must match the manifest resource name exactly. The parsed DER
        // certificate is used only for its public key and subject during chain checks.
        var assembly = typeof(RawHttpsClient).Assembly;
        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        var parser = new X509CertificateParser();
        return parser.ReadCertificate(ms.ToArray()); // parses raw DER bytes
    }

    /// <summary>
    /// Returns true if the chain, followed from the leaf, reaches a certificate signed by one of the trustedRoots.
    /// Every certificate that signs the one before it must be a CA (basic constraints) and valid now.
    /// Used by ObnelorTlsAuth to check the server certificate chain.
    /// </summary>
    internal static bool VerifyChainAgainstRoots(
        IReadOnlyList<X509Certificate> chain,
        IReadOnlyList<X509Certificate> trustedRoots)
    {
        // At each step the current certificate is first tried against every trusted root, and the
        // chain is accepted as soon as one verifies it. Otherwise the next certificate must be a
        // currently valid CA that signed the current one. For example, leaf → intermediate →
        // root-signed: at i=0 the intermediate verifies the leaf, and at i=1 a root verifies the
        // intermediate, giving true.
        for (var i = 0; i < chain.Count; i++)
        {
            foreach (var root in trustedRoots)
                try { chain[i].Verify(root.GetPublicKey()); return true; } catch { }
            // Running out of certificates before any root verifies one means the chain is
            // rejected.
            if (i + 1 >= chain.Count) break;
            if (chain[i + 1].GetBasicConstraints() < 0 || !chain[i + 1].IsValidNow) return false;
            try { chain[i].Verify(chain[i + 1].GetPublicKey()); } catch { return false; }
        }
        return false;
    }

    // 풀 (TcpClient + BouncyCastle TlsClientProtocol + TLS stream + lastUsed)
    private static readonly Dictionary<string, (TcpClient tcp, TlsClientProtocol proto, Stream stream, DateTime lastUsed)> Pool = new();
    /// <summary>
    /// Guards Pool; it is always taken briefly and never held across network I/O.
    /// </summary>
    private static readonly object PoolLock = new();
    // 풀 연결 최대 유휴 시간
    private static readonly TimeSpan MaxIdle = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Created on the first SChannel request only. ExpectContinue is off so request bodies are sent
    /// without waiting for a 100-continue response.
    /// </summary>
    private static readonly Lazy<HttpClient> SChannelClient = new(() => new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(30),
        DefaultRequestHeaders = { ExpectContinue = false }
    });

    /// <summary>
    /// Configures the BouncyCastle handshake: SNI carrying the requested host, TLS 1.2 as both the
    /// minimum and the offered version, and server authentication against the given roots.
    /// </summary>
    internal class ObnelorTlsClient : DefaultTlsClient
    {
        private readonly string _hostname;
        private readonly IReadOnlyList<X509Certificate> _trustedRoots;

        public ObnelorTlsClient(string hostname, IReadOnlyList<X509Certificate> trustedRoots)
        {
            _hostname     = hostname;
            _trustedRoots = trustedRoots;
        }

        public override IDictionary GetClientExtensions()
        {
            // Adds the host name as SNI so a server hosting several names can present the
            // certificate for this one.
            var extensions = TlsExtensionsUtilities.EnsureExtensionsInitialised(base.GetClientExtensions());
            TlsExtensionsUtilities.AddServerNameExtension(extensions, new ServerNameList(new List<ServerName>
            {
                new ServerName(NameType.host_name, _hostname)
            }));
            return extensions;
        }

        public override TlsAuthentication GetAuthentication()
            => new ObnelorTlsAuth(_hostname, _trustedRoots);

        public override ProtocolVersion MinimumVersion => ProtocolVersion.TLSv12;
        public override ProtocolVersion ClientVersion  => ProtocolVersion.TLSv12;
    }

    /// <summary>
    /// Rejects the server certificate during the handshake by throwing a TLS alert, which aborts
    /// proto.Connect.
    /// </summary>
    private class ObnelorTlsAuth : TlsAuthentication
    {
        private readonly string _hostname;
        private readonly IReadOnlyList<X509Certificate> _trustedRoots;

        public ObnelorTlsAuth(string hostname, IReadOnlyList<X509Certificate> trustedRoots)
        {
            _hostname     = hostname;
            _trustedRoots = trustedRoots;
        }

        /// <summary>
        /// No client certificate is offered when the server requests one.
        /// </summary>
        public TlsCredentials GetClientCredentials(CertificateRequest certificateRequest) => null!;

        public void NotifyServerCertificate(Certificate serverCertificate)
        {
            var entries = serverCertificate.GetCertificateList();
            if (entries == null || entries.Length == 0)
                throw new TlsFatalAlert(AlertDescription.bad_certificate);

            var parser = new X509CertificateParser();
            // Re-parses each entry so the checks below work on BouncyCastle X509Certificate
            // objects. The order is: chain to a root, then leaf validity dates, then host name.
            var chain  = entries.Select(c => parser.ReadCertificate(c.GetEncoded())).ToArray();

            // Accept only if the chain leads to one of the bundled roots.
            if (!VerifyChainAgainstRoots(chain, _trustedRoots))
                throw new TlsFatalAlert(AlertDescription.unknown_ca);

            // entry[0] = leaf: CheckValidity (date)
            chain[0].CheckValidity(DateTime.UtcNow);

            // entry[0] = leaf: must be issued for the requested host
            if (!MatchesHostname(chain[0], _hostname))
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
        }

        /// <summary>
        /// Brackets are trimmed so "[::1]" parses as an IP address. An IP host matches only an IP
        /// SAN with equal bytes and never matches a DNS name or CN.
        /// </summary>
        private static bool MatchesHostname(X509Certificate cert, string hostname)
        {
            var host = hostname.Trim('[', ']');
            var isIp = System.Net.IPAddress.TryParse(host, out var ip);
            var names = new List<string>();
            var sanExt = cert.GetExtensionValue(X509Extensions.SubjectAlternativeName);
            if (sanExt != null)
            {
                var gns = GeneralNames.GetInstance(Asn1Object.FromByteArray(sanExt.GetOctets()));
                foreach (var gn in gns.GetNames())
                {
                    if (gn.TagNo == GeneralName.DnsName)
                        names.Add(((IAsn1String)gn.Name).GetString());
                    else if (gn.TagNo == GeneralName.IPAddress && isIp &&
                             Asn1OctetString.GetInstance(gn.Name).GetOctets().SequenceEqual(ip!.GetAddressBytes()))
                        return true;
                }
            }
            // The subject CN is consulted only when the certificate has no DNS SAN entries.
            if (names.Count == 0)
                names.AddRange(cert.SubjectDN.GetValueList(X509Name.CN).Cast<object>().Select(o => o.ToString() ?? ""));
            return !isIp && names.Any(n => HostMatches(n, host));
        }

        private static bool HostMatches(string pattern, string host)
        {
            // Trailing dots are ignored. A wildcard covers exactly one label: "*.example.com"
            // matches "a.example.com" but not "example.com" or "a.b.example.com", since for the
            // last one "b.example.com" ≠ "example.com".
            pattern = pattern.TrimEnd('.');
            host    = host.TrimEnd('.');
            if (pattern.StartsWith("*.", StringComparison.Ordinal))
            {
                var dot = host.IndexOf('.');
                return dot > 0 && string.Equals(host[(dot + 1)..], pattern[2..], StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(pattern, host, StringComparison.OrdinalIgnoreCase);
        }
    }
}
