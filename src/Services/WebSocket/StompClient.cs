/*
 * Speaks STOMP 1.2 text frames over ClientWebSocket or RawWebSocketClient, the mode chosen once
 * per process as in SocketClient. ConnectAsync opens the socket, sends CONNECT with the heart-beat
 * intervals, then starts a background receive loop and, in native mode, a timer that sends a lone
 * newline as the heart-beat. Each received message is split into command, headers and body:
 * CONNECTED raises OnConnected, so that event waits for the server's reply, MESSAGE raises
 * OnMessage, and ERROR raises OnError. DisconnectAsync raises OnDisconnected itself, and the
 * receive loop raises it again when it exits, so handlers may run more than once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using welretec.Services.Tls;

namespace welretec.Services.WebSocket;

public class StompClient : IDisposable
{
    private static readonly bool UseNative = !RawHttpsClient.NeedsBouncyCastle;

    private ClientWebSocket? _nativeWs;
    private RawWebSocketClient? _bcWs;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Incremented through Interlocked, so subscription ids stay unique (sub-1, sub-2, ...) across
    /// concurrent callers.
    /// </summary>
    private int _subscriptionId;
    private Timer? _heartbeatTimer;
    // ClientWebSocket allows one SendAsync at a time; heart-beats come from a timer thread.
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public event Action? OnConnected;
    public event Action<string, string, string>? OnMessage; // subscriptionId, destination, body
    public event Action<string>? OnError;
    public event Action? OnDisconnected;

    public bool IsConnected => UseNative ? _nativeWs?.State == WebSocketState.Open : _bcWs?.IsOpen == true;

    /// <summary>
    /// heartbeatIncoming is only announced to the server in CONNECT; nothing here checks incoming
    /// heart-beats.
    /// </summary>
    public async Task ConnectAsync(string url, int heartbeatOutgoing = 5000, int heartbeatIncoming = 15000)
    {
        _cts = new CancellationTokenSource();

        if (UseNative)
        {
            _nativeWs = new ClientWebSocket();
            await _nativeWs.ConnectAsync(new Uri(url), _cts.Token);
        }
        else
        {
            _bcWs = new RawWebSocketClient();
            await _bcWs.ConnectAsync(new Uri(url), null, _cts.Token);
        }

        // With the defaults the header reads heart-beat:5000,15000; the blank line ends the
        // headers and the NUL byte ends the frame.
        var connectFrame = $"CONNECT\naccept-version:1.2\nheart-beat:{heartbeatOutgoing},{heartbeatIncoming}\n\n\0";
        await SendRawAsync(connectFrame);

        _ = ReceiveLoopAsync();

        if (UseNative)
        {
            // The first heart-beat goes out one interval after connecting.
            _heartbeatTimer = new Timer(_ => _ = SendHeartbeatAsync(), null, heartbeatOutgoing, heartbeatOutgoing);
        }
        else if (_bcWs != null)
        {
            // In this mode the transport is given the interval instead of a timer being started.
            _bcWs.HeartbeatIntervalMs = heartbeatOutgoing;
        }
    }

    public async Task<string> SubscribeAsync(string destination)
    {
        // The first call returns "sub-1"; the caller keeps the id to match the subscription header
        // of later MESSAGE frames.
        var id = $"sub-{Interlocked.Increment(ref _subscriptionId)}";
        var frame = $"SUBSCRIBE\nid:{id}\ndestination:{destination}\n\n\0";
        await SendRawAsync(frame);
        return id;
    }

    public async Task SendAsync(string destination, string body = "")
    {
        // The body goes in as given, with no content-length header, so the NUL byte alone marks
        // where it ends.
        var frame = $"SEND\ndestination:{destination}\ncontent-type:application/json\n\n{body}\0";
        await SendRawAsync(frame);
    }

    private async Task SendHeartbeatAsync()
    {
        if (!IsConnected) return;
        try
        {
            // A single end-of-line is the STOMP heart-beat frame.
            await SendRawAsync("\n");
        }
        catch (Exception ex) when (IsExpectedShutdown(ex))
        {
            // Heart-beat failures are only logged; unlike SocketClient, the connection is not
            // aborted here.
            AppLogger.Info("StompClient", $"Heartbeat skipped (connection closing): {ex.Message}");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("StompClient", $"Heartbeat send failed: {ex.Message}");
        }
    }

    private static bool IsExpectedShutdown(Exception ex) =>
        ex is WebSocketException
            or OperationCanceledException
            or ObjectDisposedException
            or IOException
            or SocketException;

    public async Task DisconnectAsync()
    {
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;

        if (UseNative)
        {
            if (_nativeWs?.State == WebSocketState.Open)
            {
                try
                {
                    // DISCONNECT goes out before the WebSocket close; if either step throws, the
                    // rest is skipped, but cancellation and OnDisconnected still follow.
                    await SendRawAsync("DISCONNECT\n\n\0");
                    await _nativeWs.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
                catch { /* graceful close, best-effort */ }
            }
        }
        else
        {
            if (_bcWs?.IsOpen == true)
            {
                try
                {
                    await _bcWs.SendTextAsync("DISCONNECT\n\n\0");
                    await _bcWs.CloseAsync();
                }
                catch { /* graceful close, best-effort */ }
            }
        }

        _cts?.Cancel();
        OnDisconnected?.Invoke();
    }

    private async Task SendRawAsync(string data)
    {
        if (UseNative)
        {
            if (_nativeWs?.State != WebSocketState.Open) return;
            var bytes = Encoding.UTF8.GetBytes(data);
            // The open-state check happens before the wait, so a socket that closes while a send
            // waits makes SendAsync throw instead of returning quietly.
            await _sendLock.WaitAsync();
            try { await _nativeWs.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts?.Token ?? CancellationToken.None); }
            finally { _sendLock.Release(); }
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
        catch (WebSocketException ex)
        {
            OnError?.Invoke(ex.Message);
        }
        catch (Exception ex)
        {
            OnError?.Invoke(ex.Message);
        }
        finally
        {
            OnDisconnected?.Invoke();
        }
    }

    private async Task NativeReceiveLoop()
    {
        // A message's bytes are gathered until EndOfMessage and decoded whole, so a character
        // split between receives stays intact.
        var buffer = new byte[8192];
        using var message = new MemoryStream();

        while (_nativeWs?.State == WebSocketState.Open && !(_cts?.IsCancellationRequested ?? true))
        {
            var result = await _nativeWs.ReceiveAsync(new ArraySegment<byte>(buffer), _cts!.Token);

            // The close frame ends the loop without recording a close code.
            if (result.MessageType == WebSocketMessageType.Close)
                return;

            message.Write(buffer, 0, result.Count);

            if (result.EndOfMessage)
            {
                ProcessFrame(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);
            }
        }
    }

    private async Task BouncyCastleReceiveLoop()
    {
        while (_bcWs?.IsOpen == true && !(_cts?.IsCancellationRequested ?? true))
        {
            var text = await _bcWs.ReceiveTextAsync(_cts!.Token);
            if (text == null) return;
            ProcessFrame(text);
        }
    }

    private void ProcessFrame(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw == "\n") return;

        // Everything after the first NUL is dropped, so only one STOMP frame per WebSocket message
        // is handled.
        var nullIdx = raw.IndexOf('\0');
        if (nullIdx >= 0) raw = raw[..nullIdx];

        // Example: "MESSAGE\nsubscription:sub-1\ndestination:/topic/a\n\n{}" gives command
        // MESSAGE, two headers and body "{}".
        var parts = raw.Split("\n\n", 2);
        var headerSection = parts[0];
        var body = parts.Length > 1 ? parts[1] : "";

        var lines = headerSection.Split('\n');
        var command = lines[0].Trim();
        var headers = new Dictionary<string, string>();

        for (int i = 1; i < lines.Length; i++)
        {
            var colonIdx = lines[i].IndexOf(':');
            // Lines with no colon or an empty key are skipped; values are not trimmed, and a
            // repeated header keeps its last value.
            if (colonIdx > 0)
                headers[lines[i][..colonIdx]] = lines[i][(colonIdx + 1)..];
        }

        switch (command)
        {
            // Commands other than these three, such as RECEIPT, are ignored.
            case "CONNECTED":
                OnConnected?.Invoke();
                break;

            case "MESSAGE":
                var subId = headers.GetValueOrDefault("subscription", "");
                var dest = headers.GetValueOrDefault("destination", "");
                OnMessage?.Invoke(subId, dest, body);
                break;

            case "ERROR":
                OnError?.Invoke(body);
                break;
        }
    }

    /// <summary>
    /// The timer is stopped before the token is cancelled and both transports are disposed.
    /// </summary>
    public void Dispose()
    {
        _heartbeatTimer?.Dispose();
        _cts?.Cancel();
        _nativeWs?.Dispose();
        _bcWs?.Dispose();
    }
}
