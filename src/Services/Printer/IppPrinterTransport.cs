namespace welretec.Services.Printer
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// IPP Print-Job over plain HTTP/1.1 (RFC 8011), hand-rolled binary protocol.
    /// <para>
    /// The raw ESC/POS document is sent as application/octet-stream in a
    /// single Print-Job POST with Content-Type application/ipp, and the IPP
    /// status code is read from response bytes 2-3.
    /// </para>
    /// </summary>
    public sealed class IppPrinterTransport : IPrinterTransport, IJobPrinterTransport
    {
        /// <summary>
        /// Covers sending the request and reading the whole response body.
        /// </summary>
        public const int RequestTimeoutMs = 8000;
        static readonly HttpClient Http = CreateHttpClient();
        /// <summary>
        /// Shared by all instances and advanced with Interlocked, so concurrent jobs get distinct
        /// ids, starting at 1.
        /// </summary>
        static int _requestId;

        readonly NetworkPrinterAddress _address;
        bool _opened;

        public IppPrinterTransport(NetworkPrinterAddress address) => _address = address;

        public NetworkPrinterAddress Address => _address;
        /// <summary>ipp:// URI sent as the printer-uri attribute; the request itself goes to HttpUri.</summary>
        public string PrinterUri => $"ipp://{_address.Host}:{_address.Port}{_address.IppPath}";
        public string HttpUri => $"http://{_address.Host}:{_address.Port}{_address.IppPath}";

        /// <summary>
        /// The probe connection is closed at once. Each WriteAsync opens its own HTTP connection.
        /// </summary>
        public async Task OpenAsync(CancellationToken ct)
        {
            // Cheap reachability check (TCP connect, no HTTP).
            using var probe = await NetworkIo.ConnectAsync(_address, ct).ConfigureAwait(false);
            _opened = true;
        }

        public async Task WriteAsync(byte[] data, CancellationToken ct)
        {
            if (!_opened) throw new InvalidOperationException("Network printer is not connected");

            var sw = Stopwatch.StartNew();
            var requestId = Interlocked.Increment(ref _requestId);
            var job = BuildPrintJob(PrinterUri, requestId, data);
            // Ends on caller cancellation or after RequestTimeoutMs, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(RequestTimeoutMs);

            using var request = new HttpRequestMessage(HttpMethod.Post, HttpUri)
            {
                Content = new ByteArrayContent(job),
            };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");
            // Send the body right away instead of waiting for 100-continue,
            // and close the connection after the response.
            request.Headers.ExpectContinue = false;
            // Connection: close also keeps this connection out of the shared pool.
            request.Headers.ConnectionClose = true;

            byte[] body;
            int httpStatus;
            try
            {
                using var response = await Http.SendAsync(
                    request, HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false);
                httpStatus = (int)response.StatusCode;
                body = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the timeout is turned into InvalidOperationException. Caller cancellation
                // propagates unchanged because of the filter.
                AppLogger.Warn("Printer", $"Network '{_address}' IPP request timed out after {sw.ElapsedMilliseconds}ms ({data.Length} bytes)");
                throw new InvalidOperationException(
                    $"Network printer {_address} did not accept data within {RequestTimeoutMs}ms");
            }
            catch (HttpRequestException ex)
            {
                AppLogger.Warn("Printer", $"Network '{_address}' IPP request failed after {sw.ElapsedMilliseconds}ms: {ex.Message}");
                // Socket-level failure: surface as a connect failure.
                // Anything else: surface as a write failure after connecting.
                if (ex.InnerException is SocketException socket)
                    throw new InvalidOperationException(
                        $"Failed to connect to network printer {_address}: {socket.SocketErrorCode} ({ex.Message})", ex);
                throw new IOException($"IPP request to {HttpUri} failed after connecting: {ex.Message}", ex);
            }

            // Non-2xx fails before the IPP body is read. Redirects land here because auto-redirect
            // is off.
            if (httpStatus < 200 || httpStatus >= 300)
                throw new IOException($"IPP server returned HTTP {httpStatus} for {HttpUri}");

            var status = ParseStatusCode(body);
            // Only statuses 0x0000-0x00FF, the successful range, count as accepted. A truncated
            // body (-1) is shown as 0xFFFF.
            if (status < 0 || status > 0xFF)
                throw new IOException(
                    $"IPP Print-Job rejected: status 0x{(status < 0 ? 0xFFFF : status):X4} ({DescribeStatus(status)}) — path may be wrong");
            AppLogger.Info("Printer", $"Network '{_address}' IPP Print-Job accepted (status 0x{status:X4}): {data.Length} bytes in {sw.ElapsedMilliseconds}ms (server-acked, not print-confirmed)");
        }

        /// <summary>
        /// Builds the Print-Job request bytes: 8-byte binary header (version,
        /// operation id, request id), the operation-attributes tag, the
        /// charset, language, printer-uri, user name and document-format
        /// attributes, the end-of-attributes tag, then the raw ESC/POS document.
        /// </summary>
        internal static byte[] BuildPrintJob(string printerUri, int requestId, byte[] document)
        {
            // 256 is headroom for the header and attributes; the stream grows if more is needed.
            var ms = new MemoryStream(document.Length + 256);
            ms.WriteByte(1); ms.WriteByte(1);                 // IPP/1.1
            ms.WriteByte(0); ms.WriteByte(0x02);              // Print-Job
            // Big-endian, as IPP requires.
            WriteInt32(ms, requestId);
            ms.WriteByte(0x01);                               // operation-attributes-tag

            // IPP requires charset and natural-language as the first two operation attributes, so
            // keep this order.
            Attribute(ms, 0x47, "attributes-charset", "utf-8");
            Attribute(ms, 0x48, "attributes-natural-language", "en");
            Attribute(ms, 0x45, "printer-uri", printerUri);
            Attribute(ms, 0x42, "requesting-user-name", "pos");
            Attribute(ms, 0x49, "document-format", "application/octet-stream");

            ms.WriteByte(0x03);                               // end-of-attributes-tag
            ms.Write(document, 0, document.Length);
            return ms.ToArray();
        }

        /// <summary>
        /// Layout: tag, 2-byte big-endian name length, name, 2-byte value length, value. Example:
        /// "printer-uri" has length prefix 0x00 0x0B.
        /// </summary>
        static void Attribute(MemoryStream ms, byte tag, string name, string value)
        {
            var nameBytes = Encoding.UTF8.GetBytes(name);
            var valueBytes = Encoding.UTF8.GetBytes(value);
            ms.WriteByte(tag);
            WriteInt16(ms, nameBytes.Length); ms.Write(nameBytes, 0, nameBytes.Length);
            WriteInt16(ms, valueBytes.Length); ms.Write(valueBytes, 0, valueBytes.Length);
        }

        static void WriteInt16(MemoryStream ms, int v) { ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
        static void WriteInt32(MemoryStream ms, int v)
        {
            ms.WriteByte((byte)(v >> 24)); ms.WriteByte((byte)(v >> 16));
            ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v);
        }

        /// <summary>Status code from the response head (uint16 at bytes 2-3); -1 if truncated.</summary>
        internal static int ParseStatusCode(byte[] response)
            => response.Length >= 4 ? (response[2] << 8) | response[3] : -1;

        static string DescribeStatus(int status) => status switch
        {
            >= 0x0400 and <= 0x04FF => status switch
            {
                0x0400 => "client-error-bad-request",
                0x0401 => "client-error-forbidden",
                0x0402 => "client-error-not-authenticated",
                0x0403 => "client-error-not-authorized",
                0x0404 => "client-error-not-possible",
                0x0406 => "client-error-not-found",
                0x040A => "client-error-document-format-not-supported",
                _ => "see RFC 8011 status codes",
            },
            >= 0x0500 and <= 0x05FF => status switch
            {
                0x0500 => "server-error-internal-error",
                0x0501 => "server-error-operation-not-supported",
                0x0505 => "server-error-temporary-error",
                0x0506 => "server-error-not-accepting-jobs",
                0x0507 => "server-error-busy",
                _ => "see RFC 8011 status codes",
            },
            _ when status < 0 => "empty or non-IPP response",
            _ => "see RFC 8011 status codes",
        };

        /// Reachability probe. No probe request is sent; this always reports
        /// false and is not used as a gate in front of POST.
        public Task<bool> ProbeReachableAsync(CancellationToken ct)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// No connection is held; this clears the flag, so WriteAsync needs OpenAsync again.
        /// </summary>
        public void Dispose()
        {
            _opened = false;
        }

        static HttpClient CreateHttpClient()
        {
            // Direct to the printer without a proxy. The 3 s connect limit fits inside the 8 s
            // request budget.
            var client = new HttpClient(new SocketsHttpHandler
            {
                UseProxy = false,
                AllowAutoRedirect = false,
                ConnectTimeout = TimeSpan.FromMilliseconds(NetworkIo.ConnectTimeoutMs),
                // Bound the lifetime of pooled connections so stale idle
                // connections are not reused indefinitely.
                PooledConnectionLifetime = TimeSpan.FromSeconds(30),
            })
            {
                // Infinite, so the per-request token is the only time limit.
                Timeout = Timeout.InfiniteTimeSpan,
            };
            return client;
        }
    }
}
