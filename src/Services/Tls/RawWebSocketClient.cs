/*
 * A minimal WebSocket client over a TcpClient. For wss it is wrapped in a BouncyCastle TLS session
 * built with the bundled root certificate. ConnectAsync must run first: it connects, performs TLS
 * if needed, sends the HTTP upgrade with optional extra headers, and sets the open flag once a 101
 * status line and the remaining headers are read. ReceiveTextAsync then polls for data,
 * reassembles fragments, answers pings, handles close, and sends a JSON ping text frame when idle.
 * All frames go out through SendFrameAsync, whose lock keeps them from interleaving. Despite the
 * async signatures, the stream reads and writes are blocking calls.
 */
using System.Net.Sockets;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace welretec.Services.Tls;

public class RawWebSocketClient : IDisposable
{
    private TcpClient? _tcp;
    /// <summary>
    /// Set only for wss; its HasBufferedData reports decrypted bytes that the socket's
    /// DataAvailable cannot see.
    /// </summary>
    private BufferedTlsClientProtocol? _tls;
    /// <summary>
    /// Stream that frames are read from and written to: the TLS stream for wss, otherwise the raw
    /// network stream.
    /// </summary>
    private Stream? _stream;
    private bool _open;
    /// <summary>
    /// Raw socket stream, kept under TLS too because ReceiveTextAsync polls its DataAvailable.
    /// </summary>
    private NetworkStream? _tcpStream;

    public bool IsOpen => _open;
    /// <summary>
    /// Status code from the last close frame that carried one; a close frame with no payload leaves
    /// it unchanged.
    /// </summary>
    public int? LastCloseCode { get; private set; }

    // Bundled Amazon Root CA 1 — OS trust store 변경 없이 직접 신뢰
    private static readonly global::Org.BouncyCastle.X509.X509Certificate AmazonRootCA1 = LoadBundledCert();

    /// <summary>
    /// Runs once during static initialization and parses the embedded AmazonRootCA1.cer into a
    /// BouncyCastle certificate for the TLS client.
    /// </summary>
    private static global::Org.BouncyCastle.X509.X509Certificate LoadBundledCert()
    {
        using var s = typeof(RawWebSocketClient).Assembly.GetManifestResourceStream("AmazonRootCA1.cer")!;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return new global::Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(ms.ToArray());
    }

    /// <summary>
    /// Shared by all instances, hence the lock around NextBytes in SendFrameAsync.
    /// </summary>
    private static readonly Random Rng = new();
    /// <summary>
    /// Per-instance lock held for each whole frame write.
    /// </summary>
    private readonly object _writeLock = new();

    // Keep-alive heartbeat interval
    public int HeartbeatIntervalMs { get; set; } = 5000;

    public async Task ConnectAsync(Uri uri, Dictionary<string, string>? headers = null, CancellationToken ct = default)
    {
        var host = uri.Host;
        // Falls back to 443 for wss and 80 otherwise when Uri reports no port.
        var port = uri.Port > 0 ? uri.Port : (uri.Scheme == "wss" ? 443 : 80);
        // PathAndQuery keeps any query string, e.g. /ws?x=1, in the request line.
        var path = uri.PathAndQuery;
        AppLogger.Info("WebSocket", $"Connecting to {host}:{port} via BouncyCastle TLS");

        _tcp = new TcpClient();
        // This 35-second timeout applies to the blocking socket reads used for handshake and
        // frames.
        _tcp.ReceiveTimeout = 35000;
        await _tcp.ConnectAsync(host, port);
        _tcpStream = _tcp.GetStream();

        if (uri.Scheme == "wss")
        {
            var tlsClient = new RawHttpsClient.ObnelorTlsClient(host, new[] { AmazonRootCA1 });
            _tls = new BufferedTlsClientProtocol(_tcpStream, new SecureRandom());
            // Connect performs the TLS handshake synchronously before any HTTP bytes are sent.
            _tls.Connect(tlsClient);
            _stream = _tls.Stream;
        }
        else
        {
            _stream = _tcpStream;
        }

        // 16 ASCII hex characters from a GUID give the 16 key bytes, which encode to 24 Base64
        // characters.
        var key = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N")[..16]));
        var req = $"GET {path} HTTP/1.1\r\n" +
                  $"Host: {host}\r\n" +
                  $"Upgrade: websocket\r\n" +
                  $"Connection: Upgrade\r\n" +
                  $"Sec-WebSocket-Key: {key}\r\n" +
                  $"Sec-WebSocket-Version: 13\r\n";
        // Extra headers are appended verbatim before the blank line that ends the request.
        if (headers != null)
            foreach (var (k, v) in headers)
                req += $"{k}: {v}\r\n";
        req += "\r\n";

        var reqBytes = System.Text.Encoding.ASCII.GetBytes(req);
        _stream.Write(reqBytes, 0, reqBytes.Length);
        _stream.Flush();

        var response = await ReadLineAsync(_stream);
        // Any status line containing "101" counts as upgraded; anything else throws to the caller.
        if (!response.Contains("101"))
            throw new Exception("WebSocket upgrade failed: " + response);

        // Headers are consumed up to the empty line, so the next byte on the stream starts the
        // first frame.
        while (true)
        {
            var line = await ReadLineAsync(_stream);
            if (string.IsNullOrEmpty(line)) break;
        }

        // Only after this do send and receive act; until then SendTextAsync does nothing and
        // ReceiveTextAsync returns null.
        _open = true;
        AppLogger.Info("WebSocket", "Connected (upgraded)");
    }

    /// <summary>
    /// Silently drops the message when the connection is not open.
    /// </summary>
    public async Task SendTextAsync(string data, CancellationToken ct = default)
    {
        if (!_open || _stream == null) return;
        var payload = System.Text.Encoding.UTF8.GetBytes(data);
        await SendFrameAsync(0x1, payload);
    }

    /// <summary>
    /// Returns the next text or binary message as a string. Returns null when not open, after a
    /// close frame, or after a failed heartbeat; cancellation throws instead.
    /// </summary>
    public async Task<string?> ReceiveTextAsync(CancellationToken ct = default)
    {
        if (!_open || _stream == null || _tcpStream == null) return null;

        // The heartbeat clock starts per call and moves only when a ping is sent, so incoming
        // pings or pongs do not delay it.
        var lastHeartbeat = DateTime.UtcNow;
        using var fragments = new MemoryStream();

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (!_open) return null;

            // Polls the socket instead of blocking in Read, so the idle branch can send
            // heartbeats. The 100 ms delay below sets the polling granularity. Frames that came in
            // one TLS record with an earlier one wait already decrypted in the TLS layer.
            if (_tcpStream.DataAvailable || _tls?.HasBufferedData == true)
            {
                // Blocks until the whole frame is read; a socket that closes mid-frame raises
                // IOException to the caller.
                var (opcode, data, fin) = await ReadFrameAsync();
                // A fragmented message: its first frame (FIN clear) and the continuation frames
                // (0x0) are gathered until the one with FIN set, then returned whole.
                if (opcode == 0x0 || (opcode is 0x1 or 0x2 && !fin))
                {
                    fragments.Write(data);
                    if (!fin) continue;
                    data = fragments.ToArray();
                    fragments.SetLength(0);
                    // A reassembled message is marked as text even if its first frame was binary;
                    // both decode the same way below.
                    opcode = 0x1;
                }
                switch (opcode)
                {
                    // Text and binary frames are both returned as UTF-8 strings. Opcodes not
                    // listed here are dropped and the loop keeps reading.
                    case 0x1: return System.Text.Encoding.UTF8.GetString(data);
                    case 0x2: return System.Text.Encoding.UTF8.GetString(data);
                    case 0x8:
                        if (data.Length >= 2)
                        {
                            // The close code is big-endian: bytes 0x03 0xE8 give 1000.
                            var code = (data[0] << 8) | data[1];
                            var reason = data.Length > 2 ? System.Text.Encoding.UTF8.GetString(data, 2, data.Length - 2) : "";
                            LastCloseCode = code;
                            AppLogger.Info("WebSocket", $"Close frame received: code={code} reason=\"{reason}\"");
                        }
                        else
                        {
                            AppLogger.Info("WebSocket", "Close frame received (no payload)");
                        }
                        // Marks the client closed without sending a close frame back.
                        _open = false;
                        return null;
                    // Echoes the ping payload in a pong, then keeps reading.
                    case 0x9: await SendFrameAsync(0xA, data); break;
                    case 0xA: break;
                }
            }
            else
            {
                // Send heartbeat every interval while idle
                if ((DateTime.UtcNow - lastHeartbeat).TotalMilliseconds >= HeartbeatIntervalMs)
                {
                    try
                    {
                        // Send a text frame as "ping"
                        var pingPayload = System.Text.Encoding.UTF8.GetBytes("{\"type\":\"ping\"}");
                        // This is an application-level JSON message, not a protocol ping opcode,
                        // so the server sees it as ordinary text.
                        await SendFrameAsync(0x1, pingPayload);
                        lastHeartbeat = DateTime.UtcNow;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("WebSocket", "Heartbeat send failed: " + ex.Message);
                        // A failed ping write marks the connection closed; break leaves the loop
                        // and the method returns null.
                        _open = false;
                        break;
                    }
                }

                // Sets the 100 ms polling step and throws OperationCanceledException if ct is
                // cancelled during the wait.
                await Task.Delay(100, ct);
            }
        }

        return null;
    }

    public async Task CloseAsync()
    {
        if (!_open || _stream == null) return;
        try
        {
            // Sends an empty close frame without waiting for the reply; the socket stays open
            // until Dispose.
            await SendFrameAsync(0x8, Array.Empty<byte>());
            _open = false;
        }
        catch { }
    }

    /// <summary>
    /// Writes synchronously and returns a completed task. Every frame has FIN set and is masked, as
    /// client frames must be.
    /// </summary>
    private Task SendFrameAsync(int opcode, byte[] payload)
    {
        if (_stream == null) return Task.CompletedTask;

        // Build and write the whole frame under the write lock
        lock (_writeLock)
        {
            using var ms = new MemoryStream();
            ms.WriteByte((byte)(0x80 | opcode));

            // Under 126 bytes the length fits the seven-bit field. Up to 65535 uses marker 126 and
            // two length bytes; anything larger uses 127 and eight. The 0x80 bit is the mask flag,
            // so 0xFE is 126 with mask; e.g. a 300-byte payload writes FE 01 2C.
            if (payload.Length < 126)
            {
                ms.WriteByte((byte)(0x80 | payload.Length));
            }
            else if (payload.Length <= 65535)
            {
                ms.WriteByte(0xFE);
                ms.WriteByte((byte)(payload.Length >> 8));
                ms.WriteByte((byte)(payload.Length & 0xFF));
            }
            else
            {
                ms.WriteByte(0xFF);
                var len = BitConverter.GetBytes((long)payload.Length);
                // Wire order is big-endian, so on little-endian machines the bytes are reversed.
                if (BitConverter.IsLittleEndian) Array.Reverse(len);
                ms.Write(len, 0, 8);
            }

            var mask = new byte[4];
            // Each frame gets a fresh random four-byte mask; byte i of the payload is XORed with
            // mask[i % 4].
            lock (Rng) { Rng.NextBytes(mask); }
            ms.Write(mask, 0, 4);

            var masked = new byte[payload.Length];
            for (int i = 0; i < payload.Length; i++) masked[i] = (byte)(payload[i] ^ mask[i % 4]);
            ms.Write(masked, 0, masked.Length);

            var frame = ms.ToArray();
            // Write and Flush stay inside the lock, so frames from concurrent senders never
            // interleave.
            _stream.Write(frame, 0, frame.Length);
            _stream.Flush();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the FIN bit with the frame. A mask is applied only if the server sets it.
    /// </summary>
    private async Task<(int opcode, byte[] payload, bool fin)> ReadFrameAsync()
    {
        if (_stream == null) throw new InvalidOperationException("Not connected");

        var header = new byte[2];
        await ReadExactAsync(_stream, header, 0, 2);

        bool fin = (header[0] & 0x80) != 0;
        int opcode = header[0] & 0x0F;
        bool isMasked = (header[1] & 0x80) != 0;
        // The low seven bits hold the length or a marker: 126 means a 16-bit length follows, 127 a
        // 64-bit one.
        long payloadLen = header[1] & 0x7F;

        if (payloadLen == 126)
        {
            var ext = new byte[2];
            await ReadExactAsync(_stream, ext, 0, 2);
            // E.g. bytes 01 2C give 300.
            payloadLen = (ext[0] << 8) | ext[1];
        }
        else if (payloadLen == 127)
        {
            var ext = new byte[8];
            await ReadExactAsync(_stream, ext, 0, 8);
            if (BitConverter.IsLittleEndian) Array.Reverse(ext);
            payloadLen = BitConverter.ToInt64(ext, 0);
        }

        // Checked before allocating: a negative 64-bit value or one larger than an array can hold
        // is rejected.
        if (payloadLen < 0 || payloadLen > Array.MaxLength)
            throw new IOException("Invalid frame length: " + payloadLen);

        byte[]? mask = null;
        if (isMasked)
        {
            mask = new byte[4];
            await ReadExactAsync(_stream, mask, 0, 4);
        }

        var payload = new byte[payloadLen];
        // Zero-length frames, such as an empty close or pong, skip the read.
        if (payloadLen > 0)
            await ReadExactAsync(_stream, payload, 0, (int)payloadLen);

        if (isMasked && mask != null)
            for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];

        return (opcode, payload, fin);
    }

    /// <summary>
    /// Loops because Read may return fewer bytes than asked for; a return of 0 means the peer
    /// closed.
    /// </summary>
    private static Task ReadExactAsync(Stream stream, byte[] buffer, int offset, int count)
    {
        int total = 0;
        while (total < count)
        {
            int n = stream.Read(buffer, offset + total, count - total);
            if (n == 0) throw new IOException("Connection closed");
            total += n;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the line is taken from the stream, where frames
    /// follow the headers. Bytes map one-to-one to chars, so only ASCII reads correctly. CRLF ends
    /// the line and the CR is dropped; end of stream returns whatever was read.
    /// </summary>
    private static Task<string> ReadLineAsync(Stream stream)
    {
        var sb = new System.Text.StringBuilder();
        int prev = 0;
        while (true)
        {
            int b = stream.ReadByte();
            if (b < 0) break;
            if (b == '\n' && prev == '\r') { sb.Length--; break; }
            sb.Append((char)b);
            prev = b;
        }
        return Task.FromResult(sb.ToString());
    }

    /// <summary>
    /// A TLS client protocol that tells whether it holds decrypted application data not yet read.
    /// </summary>
    private sealed class BufferedTlsClientProtocol : global::Org.BouncyCastle.Crypto.Tls.TlsClientProtocol
    {
        public BufferedTlsClientProtocol(Stream stream, SecureRandom random) : base(stream, random) { }

        /// <summary>
        /// ApplicationDataAvailable counts decrypted bytes waiting in the protocol's buffer.
        /// </summary>
        public bool HasBufferedData => ApplicationDataAvailable() > 0;
    }

    /// <summary>
    /// Closes TLS, then TCP, ignoring errors; no close frame is sent here.
    /// </summary>
    public void Dispose()
    {
        _open = false;
        try { _tls?.Close(); } catch { }
        try { _tcp?.Close(); } catch { }
    }
}
