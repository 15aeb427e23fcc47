/*
 * Keeps order events flowing while the socket connection is down, by polling the ongoing-order
 * list and turning the differences into synthesized events. A background loop wakes every 15
 * seconds, or earlier when the event service reports that ongoing orders changed, and then calls
 * EvaluateAsync. A connected socket resets all state. A disconnection lasting 60 seconds activates
 * fallback, and while fallback is active the list is fetched at most every 30 seconds unless a
 * change signal requests an immediate poll. Each poll is diffed against the previous id-to-status
 * snapshot and raised as NEW_ORDER or ORDER_STATUS_CHANGE events through the supplied callbacks.
 * Start must be called once for the loop to run, and Dispose unhooks the event and ends the loop.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using welretec.Models;
using welretec.Services.WebSocket;

namespace welretec.Services.Polling
{
    public class OrderPollingFallbackService : System.IDisposable
    {
        /// <summary>
        /// Activation happens on the first evaluation at least 60 seconds after the first
        /// evaluation that saw the socket disconnected.
        /// </summary>
        internal const int ActivationThresholdSeconds = 60;
        internal const int PollIntervalSeconds = 30;
        private const int TickSeconds = 15;

        private readonly IOrderEventService _eventService;
        /// <summary>
        /// The fetch function supplies the current ongoing orders, and the two actions receive the
        /// synthesized events. The optional detail fetch is used only for orders that were pending
        /// before they disappeared. The clock can be supplied and defaults to DateTime.UtcNow.
        /// </summary>
        private readonly System.Func<Task<List<PolledOrder>>> _fetchOngoing;
        private readonly System.Action<SocketEvent> _raiseNewOrder;
        private readonly System.Action<SocketEvent> _raiseOrderStatusChange;
        private readonly System.Func<string, Task<JsonElement?>> _fetchOrderDetail;
        private readonly System.Func<System.DateTime> _utcNow;

        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        // TaskCompletionSource 는 재사용 불가: 신호가 완료되면 RunLoopAsync 가 새 신호를 할당한다.
        private TaskCompletionSource<bool> _wakeSignal = NewWakeSignal();

        private System.DateTime? _disconnectedSince;
        private bool _active;
        private volatile bool _disposed;
        /// <summary>
        /// This maps each order id to its status as of the last poll. It is emptied on activation,
        /// so the first poll acts as the baseline.
        /// </summary>
        private Dictionary<string, OrderStatus> _lastStatusById = new Dictionary<string, OrderStatus>();
        private System.DateTime? _lastPollAt;
        /// <summary>
        /// The change event sets this flag, and the next evaluation consumes it to skip the
        /// 30-second wait.
        /// </summary>
        private bool _pollNowRequested;
        private bool _baselineRefreshPending;
        // 신규주문으로 주입된 주문 id
        private readonly HashSet<string> _injectedNewOrderIds = new HashSet<string>();

        public OrderPollingFallbackService(
            IOrderEventService eventService,
            System.Func<Task<List<PolledOrder>>> fetchOngoing,
            System.Action<SocketEvent> raiseNewOrder,
            System.Action<SocketEvent> raiseOrderStatusChange,
            System.Func<string, Task<JsonElement?>> fetchOrderDetail = null,
            System.Func<System.DateTime> utcNow = null)
        {
            _eventService = eventService;
            _fetchOngoing = fetchOngoing;
            _raiseNewOrder = raiseNewOrder;
            _raiseOrderStatusChange = raiseOrderStatusChange;
            _fetchOrderDetail = fetchOrderDetail;
            _utcNow = utcNow ?? (() => System.DateTime.UtcNow);
            // The handler is subscribed in the constructor rather than in Start, and it ignores
            // events while fallback is inactive.
            _eventService.OngoingOrdersChanged += OnOngoingOrdersChanged;
        }

        public void Start()
        {
            if (_disposed) return;
            // The loop task is not awaited. Its own try/catch logs evaluation errors so the loop
            // keeps running.
            _ = RunLoopAsync(_cts.Token);
        }

        /// <summary>
        /// RunContinuationsAsynchronously stops TrySetResult from running the loop's continuation
        /// inline on the caller's thread, such as inside the event handler or Dispose.
        /// </summary>
        private static TaskCompletionSource<bool> NewWakeSignal() =>
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        private void OnOngoingOrdersChanged(object sender, System.EventArgs e)
        {
            if (_disposed || !_active) return;
            _pollNowRequested = true;
            // TrySetResult does nothing on an already completed signal, so several change events
            // before the loop wakes produce a single poll.
            _wakeSignal.TrySetResult(true);
        }

        private async Task RunLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                Task<bool> wake = _wakeSignal.Task;
                // Whichever task finishes first wakes the loop, and the unfinished delay is simply
                // abandoned.
                await Task.WhenAny(Task.Delay(System.TimeSpan.FromSeconds(TickSeconds)), wake);
                if (ct.IsCancellationRequested) break;
                if (wake.IsCompleted) _wakeSignal = NewWakeSignal(); // 신호 소비
                try
                {
                    await EvaluateAsync(_utcNow());
                }
                catch (System.Exception ex)
                {
                    AppLogger.Error("Polling", "폴링 평가 오류: " + ex.Message);
                }
            }
        }

        internal async Task EvaluateAsync(System.DateTime utcNow)
        {
            if (_disposed) return;

            if (_eventService.IsConnected)
            {
                _disconnectedSince = null;
                if (_active) Deactivate();
                return;
            }

            // If the socket is first seen down at t=0 with 15-second ticks, the evaluations at 15,
            // 30 and 45 do nothing, and the one at 60 activates fallback.
            if (!_disconnectedSince.HasValue) _disconnectedSince = utcNow;

            if (!_active)
            {
                if ((utcNow - _disconnectedSince.Value).TotalSeconds >= ActivationThresholdSeconds)
                {
                    Activate();
                }
            }

            if (!_active) return;

            // The first poll after activation runs at once because _lastPollAt is null. With
            // 15-second ticks, a poll at 60 is followed by a skip at 75 (only 15 s elapsed) and
            // the next poll at 90.
            if (_pollNowRequested || !_lastPollAt.HasValue ||
                (utcNow - _lastPollAt.Value).TotalSeconds >= PollIntervalSeconds)
            {
                _pollNowRequested = false;
                await PollOnceAsync();
                // The poll time recorded is the evaluation's time, not the moment the fetch
                // finished.
                _lastPollAt = utcNow;
            }
        }

        private void Activate()
        {
            _active = true;
            _lastPollAt = null;
            // 첫 폴에서 변화가 없으면 목록 갱신 신호를 주입해 연결 끊김 중 남은 유령 주문을 정리한다.
            _baselineRefreshPending = true;
            _lastStatusById = new Dictionary<string, OrderStatus>();
            _injectedNewOrderIds.Clear();
            _eventService.FallbackPollingActive = true;
            AppLogger.Warn("Polling", $"소켓 미연결 {ActivationThresholdSeconds}초 지속 — 주문목록 폴링 fallback 활성화 ({PollIntervalSeconds}초 간격)");
        }

        private void Deactivate()
        {
            _active = false;
            _lastPollAt = null;
            _pollNowRequested = false;
            _baselineRefreshPending = false;
            // 다음 활성화를 항상 새 baseline 으로 시작
            _lastStatusById = new Dictionary<string, OrderStatus>();
            _injectedNewOrderIds.Clear();
            _eventService.FallbackPollingActive = false;
            AppLogger.Info("Polling", "소켓 재연결 확인 — 주문목록 폴링 fallback 비활성화");
        }

        private async Task PollOnceAsync()
        {
            List<PolledOrder> current;
            try
            {
                // A failed fetch leaves the snapshot unchanged, so the next poll diffs against the
                // same baseline.
                current = await _fetchOngoing();
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("Polling", "ongoing 폴링 실패: " + ex.Message);
                return;
            }

            if (_disposed) return;
            // The previous snapshot and the set of injected new-order ids are compared with the
            // current list. The result is consumed as four lists.
            OrderPollingDiff.Result diff = OrderPollingDiff.Compute(_lastStatusById, _injectedNewOrderIds, current);

            // Events are raised only while still disconnected. Each loop rechecks disposal and the
            // connection, and an early return also skips the snapshot update below.
            if (!_eventService.IsConnected)
            {
                foreach (PolledOrder o in diff.NewOrders)
                {
                    if (_disposed || _eventService.IsConnected) return;
                    AppLogger.Warn("Polling", "폴링으로 신규주문 발견 — 알림 경로 주입: order=" + o.Order.Id);
                    _raiseNewOrder(BuildOrderEvent("NEW_ORDER", o.OrderPayload));
                }
                foreach (PolledOrder o in diff.StatusChanges)
                {
                    if (_disposed || _eventService.IsConnected) return;
                    AppLogger.Info("Polling", $"폴링 상태 전이 관측 — 주입: order={o.Order.Id}, status={o.Order.Status}");
                    _raiseOrderStatusChange(BuildOrderEvent("ORDER_STATUS_CHANGE", o.OrderPayload));
                }
                foreach (string id in diff.DisappearedIds)
                {
                    // Each disappeared id may await a detail fetch, so the connection check for it
                    // lives inside InjectDisappearedAsync.
                    await InjectDisappearedAsync(id);
                }
                foreach (string id in diff.RefreshOnlyIds)
                {
                    if (_disposed || _eventService.IsConnected) return;
                    AppLogger.Info("Polling", "폴링 최초관측 비-대기 주문 — 목록 갱신 주입: order=" + id);
                    _raiseOrderStatusChange(BuildOrderIdEvent("ORDER_STATUS_CHANGE", id));
                }
                if (_disposed || _eventService.IsConnected) return;
                bool hasChanges = diff.NewOrders.Count > 0 || diff.StatusChanges.Count > 0 ||
                                  diff.DisappearedIds.Count > 0 || diff.RefreshOnlyIds.Count > 0;
                if (_baselineRefreshPending && !hasChanges)
                {
                    // 변화가 없어도 유령 주문 정리용 갱신 주입
                    AppLogger.Info("Polling", "폴링 baseline 빈 목록 — 유령 주문 정리용 목록 갱신 주입");
                    _raiseOrderStatusChange(BuildOrderIdEvent("ORDER_STATUS_CHANGE", BaselineRefreshOrderId));
                }
                // The flag is cleared after the first poll that gets this far, whether or not the
                // placeholder event was raised.
                _baselineRefreshPending = false;
            }

            // The snapshot is rebuilt even when the socket reconnected before the injection block.
            // Orders with empty ids are skipped, and a repeated id keeps its first status, so
            // ToDictionary never sees duplicate keys.
            _lastStatusById = current
                .Where(o => !string.IsNullOrEmpty(o.Order.Id))
                .GroupBy(o => o.Order.Id)
                .ToDictionary(g => g.Key, g => g.First().Order.Status);
            // 현재 목록에 남은 id 만 추적 유지
            _injectedNewOrderIds.IntersectWith(_lastStatusById.Keys);
        }

        private async Task InjectDisappearedAsync(string id)
        {
            if (_disposed || _eventService.IsConnected) return;

            JsonElement? detail = null;
            // At this point the snapshot still holds the previous poll, so prev is the last known
            // status. Details are fetched only for orders that were PENDING, and a missing fetch
            // function or a failed fetch falls back to an id-only event.
            if (_fetchOrderDetail != null && _lastStatusById.TryGetValue(id, out OrderStatus prev) && prev == OrderStatus.PENDING)
            {
                try
                {
                    detail = await _fetchOrderDetail(id);
                }
                catch (System.Exception ex)
                {
                    AppLogger.Error("Polling", "이탈 주문 상세 조회 실패(id-only 폴백): order=" + id + ", " + ex.Message);
                }
            }

            // This is rechecked after the await because disposal or reconnection may have happened
            // during the fetch.
            if (_disposed || _eventService.IsConnected) return;

            if (detail.HasValue)
            {
                AppLogger.Info("Polling", "폴링 목록 이탈(대기 중 취소) — full payload 주입: order=" + id);
                _raiseOrderStatusChange(BuildOrderEvent("ORDER_STATUS_CHANGE", detail.Value));
                return;
            }

            AppLogger.Info("Polling", "폴링 목록 이탈(취소/완료 추정) — 주입: order=" + id);
            _raiseOrderStatusChange(BuildOrderIdEvent("ORDER_STATUS_CHANGE", id));
        }

        private static SocketEvent BuildOrderEvent(string eventType, JsonElement orderPayload)
        {
            // The payload is wrapped as {"order": ...}. The parsed root is cloned so it stays
            // valid after the JsonDocument is disposed.
            string json = "{\"order\":" + orderPayload.GetRawText() + "}";
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                return new SocketEvent { EventType = eventType, Data = doc.RootElement.Clone() };
            }
        }

        /// <summary>
        /// This placeholder id is used only for the baseline refresh event raised when the first
        /// poll finds no changes.
        /// </summary>
        internal const string BaselineRefreshOrderId = "__polling-baseline-refresh__";

        private static SocketEvent BuildOrderIdEvent(string eventType, string orderId)
        {
            // The serializer produces {"order":{"id":"..."}} and escapes the id as JSON.
            string json = JsonSerializer.Serialize(new { order = new { id = orderId } });
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                return new SocketEvent { EventType = eventType, Data = doc.RootElement.Clone() };
            }
        }

        /// <summary>
        /// Cancelling the token and completing the wake signal let the loop leave its wait early
        /// and break on the cancellation check. FallbackPollingActive is cleared whatever state the
        /// service was in.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _eventService.OngoingOrdersChanged -= OnOngoingOrdersChanged;
            _eventService.FallbackPollingActive = false;
            _cts.Cancel();
            _cts.Dispose();
            _wakeSignal.TrySetResult(true);
        }
    }
}
