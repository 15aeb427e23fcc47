/*
 * Wraps one WebSocket connection that exchanges JSON messages shaped as {"type", "body"}, over
 * either ClientWebSocket or RawWebSocketClient, chosen once per process by the static UseNative
 * flag. ConnectAsync opens the transport, raises OnConnected, then starts a background receive
 * loop and a 10 s timer. The loop stamps _lastActivityTicks on each receive and forwards every
 * non-"pong" message through OnMessage. The timer sends pings in native mode and aborts the
 * transport after 35 s without data, which ends the loop. The loop raises OnDisconnected once when
 * it ends for any reason, and LastCloseCode then tells the owner why it closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using welretec.Services.Tls;

namespace welretec.Services.WebSocket;

public class SocketClient : IDisposable
{
    // Native ClientWebSocket where the OS TLS stack suffices; BouncyCastle-based client otherwise.
    private static readonly bool UseNative = !RawHttpsClient.NeedsBouncyCastle;

    private ClientWebSocket? _nativeWs;
    private RawWebSocketClient? _bcWs;
    private CancellationTokenSource? _cts;

    public event Action? OnConnected;
    public event Action<string, JsonElement>? OnMessage;
    public event Action? OnDisconnected;

    /// <summary>
    /// Only the transport of the active mode is checked, so a leftover object of the other mode
    /// never counts; a null transport reads as false in both modes.
    /// </summary>
    public bool IsConnected => UseNative ? _nativeWs?.State == WebSocketState.Open : _bcWs?.IsOpen == true;

    // If nothing has been received for StaleTimeoutMs the connection is treated as dead
    // and aborted, which lets the owner reconnect.
    private System.Threading.Timer? _heartbeatTimer;
    /// <summary>
    /// Held as raw ticks in a long so the timer thread and the receive loop can share it through
    /// Interlocked.Read and Interlocked.Exchange.
    /// </summary>
    private long _lastActivityTicks;
    private const int StaleTimeoutMs = 35000;

    // Native-mode close info, taken from the close frame's CloseStatus.
    private int? _nativeCloseCode;

    /// <summary>Close/handshake-rejection status code of the last closed connection, or null.</summary>
    public int? LastCloseCode => UseNative ? _nativeCloseCode : _bcWs?.LastCloseCode;

    /// <summary>
    /// If the transport's ConnectAsync throws, the exception reaches the caller, and neither
    /// OnConnected, the receive loop nor the timer is started.
    /// </summary>
    public async Task ConnectAsync(string url, Dictionary<string, string>? headers = null)
    {
        // Each connection gets a fresh token source, so a cancellation issued by ForceAbort on the
        // previous connection cannot cancel this one.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        // Cleared so a close code from an earlier connection is never reported for this one.
        _nativeCloseCode = null;

        if (UseNative)
        {
            _nativeWs = new ClientWebSocket();
            if (headers != null)
                foreach (var (key, value) in headers)
                    _nativeWs.Options.SetRequestHeader(key, value);

            await _nativeWs.ConnectAsync(new Uri(url), _cts.Token);
        }
        else
        {
            _bcWs = new RawWebSocketClient();
            await _bcWs.ConnectAsync(new Uri(url), headers, _cts.Token);
        }

        // Stamped before the timer starts; left at zero ticks, the first stale check would see an
        // elapsed time of centuries and abort at once.
        Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
        OnConnected?.Invoke();
        // Not awaited: the loop runs for the life of the connection and handles its own errors,
        // ending in OnDisconnected.
        _ = ReceiveLoopAsync();

        // Keepalive: in native mode a JSON "ping" goes out every 10 s; the BouncyCastle client
        // runs its own heartbeat. Both modes check for a stale connection every 10 s.
        if (UseNative)
        {
            // Runs on a thread-pool thread, first after 10 s. The ping is fire-and-forget, so the
            // stale check runs straight away without waiting for the send.
            _heartbeatTimer = new Timer(_ =>
            {
                _ = SendHeartbeatAsync();
                CheckStaleConnection();
            }, null, 10000, 10000);
        }
        else
        {
            if (_bcWs != null)
                _bcWs.HeartbeatIntervalMs = 10000;
            _heartbeatTimer = new Timer(_ => CheckStaleConnection(), null, 10000, 10000);
        }
    }

    /// <summary>
    /// The anonymous type's property names become the JSON keys, so SendJsonAsync("ping") sends
    /// {"type":"ping"}, and a null body leaves out the "body" key.
    /// </summary>
    public async Task SendJsonAsync(string type, object? body = null)
    {
        var msg = body != null
            ? JsonSerializer.Serialize(new { type, body })
            : JsonSerializer.Serialize(new { type });
        await SendRawAsync(msg);
    }

    private async Task SendHeartbeatAsync()
    {
        if (!IsConnected) return;
        try
        {
            // Application-level ping; the server answers with "pong", which ProcessMessage drops.
            await SendJsonAsync("ping");
        }
        catch (Exception ex) when (IsExpectedShutdown(ex))
        {
            AppLogger.Info("SocketClient", $"Heartbeat send failed (connection closing): {ex.Message}");
            // Both catch branches abort the connection; they differ only in log level.
            ForceAbort("heartbeat send failed");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("SocketClient", $"Heartbeat send failed: {ex.Message}");
            ForceAbort("heartbeat send failed");
        }
    }

    private void CheckStaleConnection()
    {
        if (!IsConnected) return;

        // Example: last data 36 s ago gives elapsed 36000, which is not under 35000, so the
        // connection is aborted. Because the check runs every 10 s, a silent connection is caught
        // between 35 and 45 s after its last data.
        var lastTicks = new DateTime(Interlocked.Read(ref _lastActivityTicks), DateTimeKind.Utc);
        var elapsed = (DateTime.UtcNow - lastTicks).TotalMilliseconds;
        if (elapsed < StaleTimeoutMs) return;

        AppLogger.Warn("SocketClient",
            $"No data received for {elapsed / 1000.0:F0}s (pong 미수신) — treating as dead connection, forcing reconnect");
        ForceAbort("stale connection");
    }

    /// <summary>
    /// Cancelling the token and aborting or disposing the transport makes the pending receive fail,
    /// so ReceiveLoopAsync exits and raises OnDisconnected. No close frame is read, so
    /// LastCloseCode stays null in native mode.
    /// </summary>
    private void ForceAbort(string reason)
    {
        AppLogger.Warn("SocketClient", $"Force-aborting connection: {reason}");
        try { _cts?.Cancel(); } catch { /* best-effort */ }
        if (UseNative)
        {
            try { _nativeWs?.Abort(); } catch { /* force-close, best-effort */ }
        }
        else
        {
            try { _bcWs?.Dispose(); } catch { /* force-close, best-effort */ }
        }
    }

    private static bool IsExpectedShutdown(Exception ex) =>
        ex is WebSocketException
            or OperationCanceledException
            or ObjectDisposedException
            or IOException
            or SocketException;

    /// <summary>
    /// The timer is stopped first so no ping or stale abort runs during the graceful close.
    /// </summary>
    public async Task DisconnectAsync()
    {
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;

        if (UseNative)
        {
            if (_nativeWs?.State == WebSocketState.Open)
            {
                try { await _nativeWs.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                catch { /* graceful close, best-effort */ }
            }
        }
        else
        {
            if (_bcWs?.IsOpen == true)
            {
                try { await _bcWs.CloseAsync(); }
                catch { /* graceful close, best-effort */ }
            }
        }

        // Cancelling after the close ends the receive loop if it is still running, which then
        // raises OnDisconnected.
        _cts?.Cancel();
    }

    /// <summary>
    /// When the transport is not open the message is dropped without an error.
    /// </summary>
    private async Task SendRawAsync(string data)
    {
        if (UseNative)
        {
            if (_nativeWs?.State != WebSocketState.Open) return;
            var bytes = Encoding.UTF8.GetBytes(data);
            await _nativeWs.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts?.Token ?? CancellationToken.None);
        }
        else
        {
            if (_bcWs?.IsOpen != true) return;
            await _bcWs.SendTextAsync(data, _cts?.Token ?? CancellationToken.None);
        }
    }

    private async Task ReceiveLoopAsync()
    {
        try
        {
            if (UseNative)
            {
                await NativeReceiveLoop();
            }
            else
            {
                await BouncyCastleReceiveLoop();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AppLogger.Error("SocketClient", $"Receive error: {ex.Message}");
        }
        finally
        {
            OnDisconnected?.Invoke();
        }
    }

    private async Task NativeReceiveLoop()
    {
        // One message can span several receives. Its bytes are gathered until EndOfMessage and
        // decoded whole, so a character split between receives stays intact.
        var buffer = new byte[8192];
        using var message = new MemoryStream();

        // A null token source counts as cancelled through the ?? true, so the loop never runs
        // without one.
        while (_nativeWs?.State == WebSocketState.Open && !(_cts?.IsCancellationRequested ?? true))
        {
            var result = await _nativeWs.ReceiveAsync(new ArraySegment<byte>(buffer), _cts!.Token);
            Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A close frame without a status leaves the code null.
                _nativeCloseCode = result.CloseStatus is { } status ? (int)status : null;
                AppLogger.Info("SocketClient",
                    $"Close received: status={result.CloseStatus} description=\"{result.CloseStatusDescription}\"");
                return;
            }

            message.Write(buffer, 0, result.Count);

            if (result.EndOfMessage)
            {
                // GetBuffer may return an array longer than the data, so only Length bytes are
                // decoded; SetLength(0) then reuses the stream for the next message.
                ProcessMessage(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);
            }
        }
    }

    private async Task BouncyCastleReceiveLoop()
    {
        while (_bcWs?.IsOpen == true && !(_cts?.IsCancellationRequested ?? true))
        {
            var text = await _bcWs.ReceiveTextAsync(_cts!.Token);
            // A null result is treated as the end of the stream.
            if (text == null) return;
            ProcessMessage(text);
        }
    }

    private void ProcessMessage(string raw)
    {
        // Any inbound frame proves the transport is alive,
        // so it resets the stale-activity timer used by CheckStaleConnection.
        Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);

        // Blank frames still count as activity because the timestamp is taken before this check.
        if (string.IsNullOrWhiteSpace(raw) || raw == "\n") return;

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            // Messages without a "type" property are dropped without a log.
            if (!root.TryGetProperty("type", out var typeEl)) return;

            var type = typeEl.GetString();
            if (type == null) return;

            // Ignore heartbeat acks — everything else is an event meant for the app.
            if (type == "pong") return;

            // Clone keeps the body valid after the JsonDocument is disposed at the end of the
            // using scope; a missing body is passed as a default JsonElement.
            var body = root.TryGetProperty("body", out var bodyEl)
                ? bodyEl.Clone()
                : default;

            OnMessage?.Invoke(type, body);
        }
        catch (JsonException ex)
        {
            AppLogger.Error("SocketClient", $"JSON parse error: {ex.Message}");
        }
    }

    /// <summary>
    /// The timer is stopped first, then the token is cancelled before the transports and the token
    /// source are disposed.
    /// </summary>
    public void Dispose()
    {
        _heartbeatTimer?.Dispose();
        _cts?.Cancel();
        _nativeWs?.Dispose();
        _bcWs?.Dispose();
        _cts?.Dispose();
    }
}
