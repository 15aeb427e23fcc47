using System;
using System.Text.Json;
using System.Threading.Tasks;
using welretec.Models;
using welretec.Services.Auth;
using welretec.Services.Diagnostics;

namespace welretec.Services.WebSocket;

/// <summary>
/// Order event service using native/BouncyCastle dual-mode WebSocket.
/// </summary>
public class OrderEventService : IOrderEventService, IDisposable
{
    private SocketClient? _socket;
    private AccountInfo? _account;
    private bool _active;
    private int _retryCount;
    private DateTime _lastConnectedAt;

    // A connection that stayed up this long counts as a healthy session — the backoff resets so
    // the next disconnect self-heals quickly instead of waiting out the full 30 s ceiling.
    private const int StableSessionSeconds = 30;
    private const int MaxReconnectDelayMs = 30000;
    private int _connecting; // Interlocked guard so two concurrent drop signals can't double-dial

    public event EventHandler<SocketEvent>? NewOrder;
    public event EventHandler<SocketEvent>? OrderStatusChange;
    public event EventHandler<SocketEvent>? PrintEvent;
    public event EventHandler<SocketEvent>? OperationStatusChange;
    public event EventHandler? Unauthorized;
    public event EventHandler? Connected;
    public event EventHandler? OngoingOrdersChanged;

    public void NotifyOngoingOrdersChanged() => OngoingOrdersChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>Test seam — synthesizes a NewOrder without a live socket so coordinator-level
    /// dedup/linking can be verified end-to-end against the real order service.</summary>
    internal void RaiseNewOrderForTest(SocketEvent e) => NewOrder?.Invoke(this, e);

    /// <summary>검증 전용 — 라이브 소켓 없이 NewOrder 이벤트를 합성해 실제 구독자에게 그대로 전달한다.</summary>
    public void RaiseSyntheticNewOrder(SocketEvent e) => NewOrder?.Invoke(this, e);

    public void RaiseSyntheticOrderStatusChange(SocketEvent e) => OrderStatusChange?.Invoke(this, e);

    public bool IsConnected => _socket?.IsConnected ?? false;

    /// <summary>
    /// True when the main window has engaged the ordersList polling fallback.
    /// Set by the UI layer.
    /// </summary>
    public bool FallbackPollingActive { get; set; }

    /// <summary>
    /// Starts a fresh session and resets the retry count, so backoff restarts from 1 s. The account
    /// is stored before the id check, so it is kept even when the connection is refused.
    /// </summary>
    public async Task ConnectAsync(AccountInfo account)
    {
        _account = account;

        // A CurrentBaId of 0 or less is never a connectable target. Connecting with it would
        // only reconnect-storm the server; bail early and signal the initialization layer
        // to recover the account.
        if (account.CurrentBaId <= 0)
        {
            // _active is cleared here so a reconnect already waiting out its delay gives up
            // instead of dialling with this account.
            AppLogger.Warn("WebSocket", $"CurrentBaId={account.CurrentBaId} — 소켓 연결을 건너뛰고 계정 복구를 요청합니다");
            _active = false;
            Unauthorized?.Invoke(this, EventArgs.Empty);
            return;
        }

        _active = true;
        _retryCount = 0;
        await ConnectInternalAsync();
    }

    /// <summary>
    /// Builds a new SocketClient on every attempt. A throw from the dial is handled here because
    /// the receive loop never starts then, so no OnDisconnected would arrive to drive the retry.
    /// </summary>
    private async Task ConnectInternalAsync()
    {
        if (!_active || _account == null) return;
        // Two near-simultaneous drop signals would otherwise each spawn a dial attempt —
        // the slower one leaks as a zombie connection.
        if (System.Threading.Interlocked.CompareExchange(ref _connecting, 1, 0) != 0) return;
        var failed = false;
        try
        {
            // Unhook the old socket before disposing it; otherwise its receive loop ending would
            // raise OnDisconnected and schedule a second, parallel reconnect.
            if (_socket != null)
            {
                _socket.OnConnected -= OnSocketConnected;
                _socket.OnMessage -= OnSocketMessage;
                _socket.OnDisconnected -= OnSocketDisconnected;
                _socket.Dispose();
            }
            _socket = new SocketClient();
            _socket.OnConnected += OnSocketConnected;
            _socket.OnMessage += OnSocketMessage;
            _socket.OnDisconnected += OnSocketDisconnected;

            var url = $"{AppConfig.SocketServerBaseUrl}/api/pos/ws" +
                      $"?accountId={_account.CurrentBaId}&clientType=POS_PC";

            var headers = new System.Collections.Generic.Dictionary<string, string>
            {
                ["X-BUSINESS-USER-TOKEN"] = _account.BusinessUserToken,
                ["Account-Type"] = "business_profile",
                ["Account-Id"] = _account.CurrentBaId.ToString(),
                ["X-Obnelor-Client-Type"] = "POS_PC",
            };

            AppLogger.Info("WebSocket", $"Connecting to {AppConfig.SocketServerBaseUrl}...");
            await _socket.ConnectAsync(url, headers);
        }
        catch (Exception ex)
        {
            AppLogger.Error("WebSocket", $"Connect failed: {ex.Message}");
            failed = true;
        }
        finally
        {
            // The guard must be released before ScheduleReconnect below. Otherwise the retry's own
            // ConnectInternalAsync would find it held and return silently, ending the retry chain.
            System.Threading.Interlocked.Exchange(ref _connecting, 0);
        }

        if (failed) await ScheduleReconnect();
    }

    private void OnSocketConnected()
    {
        AppLogger.Info("WebSocket", "Socket connected");
        _lastConnectedAt = DateTime.UtcNow;
        SocketDiagnostics.RecordConnected();
        Connected?.Invoke(this, EventArgs.Empty);
    }

    private void OnSocketMessage(string type, JsonElement body)
    {
        // Catches exceptions thrown by subscribers, so one failing handler can't break the socket
        // receive loop that calls in here.
        try
        {
            var evt = new SocketEvent { EventType = type, Data = body };
            AppLogger.Info("WebSocket", $"Event: {type} ({body.GetRawText().Length} chars)");

            switch (type)
            {
                // Event types not listed below are dropped; only the log line above records them.
                case "newOrder":
                    NewOrder?.Invoke(this, evt);
                    break;
                case "orderStatusChange":
                    OrderStatusChange?.Invoke(this, evt);
                    break;
                case "print":
                    PrintEvent?.Invoke(this, evt);
                    break;
                case "operationStatusChange":
                    OperationStatusChange?.Invoke(this, evt);
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("WebSocket", $"Event dispatch error: {ex.Message}");
        }
    }

    private async void OnSocketDisconnected()
    {
        if (!_active) return;

        // Unauthorized — the server rejected this account's token. Retrying the same account
        // only reconnect-storms the server. Surface it so the initialization layer can refresh
        // the account and reconnect with a valid token. 4001/4002 are the app-level
        // UNAUTHORIZED / ACCOUNT_TYPE_MISSMATCH codes.
        var closeCode = _socket?.LastCloseCode;
        // This check runs before the uptime logic, so an auth rejection never enters the backoff,
        // however long the session lasted.
        if (closeCode is 4001 or 4002)
        {
            AppLogger.Warn("WebSocket", $"Socket closed with auth failure (code={closeCode}) — 백오프 재시도 대신 계정 복구를 요청합니다");
            _active = false;
            SocketDiagnostics.RecordDisconnected(_retryCount);
            Unauthorized?.Invoke(this, EventArgs.Empty);
            return;
        }

        // _lastConnectedAt stays default until the first OnSocketConnected. A socket that never
        // connected counts as 0 s and keeps growing the backoff.
        var uptime = _lastConnectedAt == default ? 0 : (DateTime.UtcNow - _lastConnectedAt).TotalSeconds;
        if (uptime >= StableSessionSeconds)
        {
            // The session was healthy for a while, so this drop is likely an idle/keepalive
            // timeout rather than a persistent problem — reset the backoff and reconnect fast.
            AppLogger.Warn("WebSocket", $"Disconnected after {uptime:F0}s, resetting backoff");
            _retryCount = 0;
        }
        else
        {
            AppLogger.Warn("WebSocket", $"Disconnected after {uptime:F1}s, will reconnect (attempt {_retryCount + 1})");
        }
        SocketDiagnostics.RecordDisconnected(_retryCount);
        await ScheduleReconnect();
    }

    private async Task ScheduleReconnect()
    {
        if (!_active) return;
        _retryCount++;
        // Delays by attempt: 1→1000 ms, 2→2000, 3→4000, 4→8000, 5→16000, then 32000 capped to
        // 30000 from attempt 6 on. The clamp at 5 also keeps the shift from overflowing during
        // long outages.
        var clampedRetries = Math.Min(_retryCount - 1, 5);
        var baseDelay = Math.Min(1000 * (1 << clampedRetries), MaxReconnectDelayMs);
        // ±20% jitter so a fleet of reconnecting POSes doesn't re-storm the server in lockstep
        // after an outage. Floor at 500 ms so an aggressive negative draw never busy-loops.
        var jitter = (int)(baseDelay * 0.2 * (Random.Shared.NextDouble() * 2 - 1));
        // At the cap the jitter is ±6000 ms, so real delays run 24–36 s. The 30 s ceiling is
        // applied before jitter is added.
        var delay = Math.Max(500, baseDelay + jitter);
        AppLogger.Warn("WebSocket", $"Reconnect attempt {_retryCount} in {delay}ms");
        // retryCount is incremented right before scheduling, so the first retry reports 1.
        SocketDiagnostics.RecordRetry(_retryCount);
        await Task.Delay(delay);
        // _active is checked again because DisconnectAsync or an auth failure may have run during
        // the delay.
        if (_active) await ConnectInternalAsync();
    }

    public async Task DisconnectAsync()
    {
        // Cleared first, and the handlers are detached before the close, so closing doesn't start
        // a reconnect.
        _active = false;
        if (_socket != null)
        {
            _socket.OnConnected -= OnSocketConnected;
            _socket.OnMessage -= OnSocketMessage;
            _socket.OnDisconnected -= OnSocketDisconnected;
            await _socket.DisconnectAsync();
            _socket.Dispose();
            _socket = null;
        }
        AppLogger.Info("WebSocket", "Disconnected");
    }

    public void Dispose()
    {
        _active = false;
        _socket?.Dispose();
    }
}
