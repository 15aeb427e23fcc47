/*
 * Turns new-order and order-status socket events into either an immediate auto-accept or a queue
 * of pending orders, shown one at a time in a top-right popup with a repeating siren. The socket
 * handlers parse the JSON, then post queue changes to the Avalonia UI thread through WhileActive,
 * so socket-side callers never touch the list directly. Accept, reject and close actions from the
 * view model remove an order and call RefreshPopup. RefreshPopup shows the next queued order, or
 * hides the window and stops the siren once the queue is empty. Dispose unsubscribes, hides the
 * popup, disposes the audio and sets a flag that the handlers check before acting.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Threading;
using Avalonia.Controls;
using welretec.Models;
using welretec.Services.WebSocket;

namespace welretec.Services.Notification;

/// <summary>
/// 통합 알림 서비스 - 하나의 WebSocket 연결, 하나의 AudioManager 공유
/// </summary>
public class NotificationService : IDisposable
{
    private readonly INotificationSound _audio;
    private readonly OrderEventService _eventService;
    private readonly AccountInfo _account;
    private readonly AppSettingsService _appSettings;
    private Views.Notification.NotificationWindow? _notificationWindow;
    private ViewModels.Notification.NotificationViewModel? _notificationVm;
    /// <summary>
    /// Tracks whether StartRepeating has run, so RefreshPopup starts the siren once per popup
    /// session and HideNotification stops it only when it is playing.
    /// </summary>
    private bool _sirenOn;

    /// <summary>
    /// Pending orders in arrival order; index 0 is the order shown in the popup, and entries are
    /// kept unique by OrderId.
    /// </summary>
    private readonly List<PendingNotification> _queue = new();
    /// <summary>
    /// Order ids that have already been auto-accepted; only the keys matter. It is concurrent
    /// because auto-accept runs directly in the event handler rather than in a UI-thread work item.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _autoAccepted = new();
    /// <summary>
    /// Volatile so that the unlocked checks in the event handlers observe the write made under the
    /// lock in Dispose.
    /// </summary>
    private volatile bool _disposed;

    public event Action<string, int>? OnAcceptOrder;
    public event Action<string>? OnRejectOrder;

    // Dispose와 UI 스레드 작업 항목의 _disposed 확인을 직렬화한다.
    private readonly object _lifetimeLock = new();

    public INotificationSound? Audio => _audio;

    /// <summary>
    /// Subscribes to events immediately, so orders can arrive as soon as construction returns, and
    /// Dispose is what detaches the handlers. When no sound is passed in, a new AudioManager is
    /// created; Dispose disposes the audio either way.
    /// </summary>
    public NotificationService(OrderEventService eventService, AccountInfo account, AppSettingsService appSettings, INotificationSound? audio = null)
    {
        _eventService = eventService;
        _account = account;
        _appSettings = appSettings;
        _audio = audio ?? new AudioManager();

        _eventService.NewOrder += OnNewOrder;
        _eventService.OrderStatusChange += OnOrderStatusChange;
    }

    private void OnNewOrder(object? sender, SocketEvent e)
    {
        try
        {
            if (e.Data is not { } data) return;

            string orderId = "", orderNumber = "", title = "";
            int quantity = 0;
            decimal price = 0;
            int? suggestedPrepMinutes = null;
            bool? suggestedBasedOnStoreHistory = null;

            if (data.TryGetProperty("order", out var orderEl))
            {
                orderId = SafeGetString(orderEl, "id");
                // Only a JSON number is taken, and a string or null leaves the suggestion null.
                // GetInt32 throws on a non-integral number, and the outer catch logs that throw.
                if (orderEl.TryGetProperty("suggestedPreparationMinutes", out var spm) && spm.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    suggestedPrepMinutes = spm.GetInt32();
                }
                if (orderEl.TryGetProperty("suggestedPreparationBasedOnStoreHistory", out var spbh) && (spbh.ValueKind == System.Text.Json.JsonValueKind.True || spbh.ValueKind == System.Text.Json.JsonValueKind.False))
                {
                    suggestedBasedOnStoreHistory = spbh.GetBoolean();
                }
                orderNumber = SafeGetString(orderEl, "orderNumber");
                title = SafeGetString(orderEl, "title");
                price = SafeGetDecimal(orderEl, "totalPrice");

                // Quantity is the sum over the items, so items with 2 and 3 give 5; an entry
                // without a numeric quantity is skipped.
                if (orderEl.TryGetProperty("orderItems", out var items) && items.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in items.EnumerateArray())
                    {
                        if (item.TryGetProperty("quantity", out var qty) && qty.ValueKind == JsonValueKind.Number)
                            quantity += qty.GetInt32();
                    }
                }
            }

            // An order without an id is dropped, because both the queue and the auto-accept set
            // are keyed by the id.
            if (string.IsNullOrEmpty(orderId)) return;

            // Dispose 이후 도착한 NewOrder는 처리하지 않는다.
            if (!_disposed)
            {
                HandleNewOrder(orderId, orderNumber, quantity, price, title, suggestedPrepMinutes, suggestedBasedOnStoreHistory);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Notification", $"Error: {ex.Message}");
        }
    }

    // 자동 수락이 켜져 있으면 즉시 수락하고, 아니면 Dispatcher.Post로 UI 스레드에서 큐에 추가한다.
    private void HandleNewOrder(string orderId, string orderNumber, int quantity, decimal price, string title,
        int? suggestedPrepMinutes, bool? suggestedBasedOnStoreHistory)
    {
        try
        {
            if (_disposed) return;

            if (_appSettings.AutoAcceptOrdersEnabled)
            {
                // 자동 수락 경로는 작업 항목 큐 없이 즉시 발행하므로 동일 주문이 두 번 들어오면
                // 수락이 중복 발행된다. TryAdd로 이미 처리한 주문은 건너뛴다.
                if (!_autoAccepted.TryAdd(orderId, 0)) return;

                var resolvedMinutes = _appSettings.ResolveDefaultPrepMinutes(suggestedPrepMinutes);
                AppLogger.Info("Notification", $"Auto-accept ON — order {orderId} 자동수락 (prepTime={resolvedMinutes}, " +
                    $"서버추천사용={_appSettings.UseServerSuggestedPrepTime}, suggested={suggestedPrepMinutes?.ToString() ?? "없음"})");
                _audio.Volume = AudioManager.VolumeFromLevel(_appSettings.AudioVolume);
                _audio.PlayOnce();
                // The flag is checked again just before raising the event, which narrows the
                // window in which Dispose could run first.
                if (!_disposed) OnAcceptOrder?.Invoke(orderId, resolvedMinutes);
                return;
            }

            // The parsed values are captured by the lambda, and the queue is changed inside the
            // posted work item on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                // 서비스 해제 후 예약된 작업 항목 가드
                WhileActive(() =>
                {
                    try
                    {
                        // 동일 주문이 두 번 들어와도 큐는 고유 주문 단위로만 유지한다.
                        if (_queue.Any(p => p.OrderId == orderId)) return;

                        _queue.Add(new PendingNotification(orderId, orderNumber, quantity, price, title, suggestedPrepMinutes, suggestedBasedOnStoreHistory));
                        RefreshPopup();
                    }
                    catch (Exception ex) { AppLogger.Error("Notification", $"Error(UI): {ex.Message}"); }
                });
            });
        }
        catch (Exception ex)
        {
            AppLogger.Error("Notification", $"Error: {ex.Message}");
        }
    }

    private void OnOrderStatusChange(object? sender, SocketEvent e)
    {
        // Unlike OnNewOrder, parsing happens inside the posted work item here, and any exception
        // is swallowed without logging.
        Dispatcher.UIThread.Post(() =>
        {
            // 서비스 해제 후 예약된 작업 항목 가드
            WhileActive(() =>
            {
                try
                {
                    if (e.Data is not { } data) return;

                    string orderId = "";
                    if (data.TryGetProperty("order", out var orderEl))
                    {
                        orderId = SafeGetString(orderEl, "id");
                    }

                    if (!string.IsNullOrEmpty(orderId))
                    {
                        // 큐에 있는 주문의 상태가 바뀌면 제거
                        if (_queue.RemoveAll(p => p.OrderId == orderId) > 0)
                        {
                            RefreshPopup();
                        }
                    }
                }
                catch { }
            });
        });
    }

    // ----- 대기열 / 팝업 표시 -----

    private void RefreshPopup()
    {
        if (_disposed) return;

        // An empty queue closes the window and stops the siren.
        if (_queue.Count == 0)
        {
            HideNotification();
            return;
        }

        var front = _queue[0];

        // The first order creates the window; later refreshes reuse that window and swap in the
        // front order's data.
        if (_notificationWindow == null)
            CreateWindow(front);
        else
            UpdateVm(front);

        // Counts the orders waiting behind the one shown, so 3 queued gives 2.
        if (_notificationVm != null)
            _notificationVm.PendingMoreCount = _queue.Count - 1;

        // 설정 볼륨 실시간 반영
        _audio.Volume = AudioManager.VolumeFromLevel(_appSettings.AudioVolume);
        // 사이렌은 팝업이 열려 있는 동안 계속 반복 재생한다.
        if (!_sirenOn)
        {
            _audio.StartRepeating();
            _sirenOn = true;
        }
    }

    /// <summary>
    /// 떠 있는 창을 다음 주문 데이터로 갱신한다 (창은 새로 만들지 않는다).
    /// </summary>
    private void UpdateVm(PendingNotification o)
    {
        if (_notificationVm == null) return;
        if (_notificationVm.OrderId == o.OrderId) return; // 이미 그 주문이 떠 있음

        _notificationVm.OrderId = o.OrderId;
        _notificationVm.OrderNumber = o.OrderNumber;
        _notificationVm.Quantity = o.Quantity;
        _notificationVm.Price = o.Price;
        _notificationVm.Title = o.Title;
        // PrepTime is the value the order is accepted with. SuggestedPrepMinutes is only the badge
        // value and can be null even when the server sent a suggestion.
        _notificationVm.PrepTime = _appSettings.ResolveDefaultPrepMinutes(o.SuggestedPrepMinutes);
        _notificationVm.SuggestedPrepMinutes = ResolveBubbleMinutes(o);
        _notificationVm.SuggestedBasedOnStoreHistory = o.SuggestedBasedOnStoreHistory;
    }

    /// <summary>
    /// 말풍선(추천 뱃지)에 표시할 분을 판정하고 진단 로그로 남긴다. 오늘 수락 이력이 있으면
    /// 말풍선을 숨긴다.
    /// </summary>
    private int? ResolveBubbleMinutes(PendingNotification o)
    {
        var suppressedToday = _appSettings.IsSuggestBubbleSuppressedToday();
        var bubble = ResolveBubbleMinutesCore(o.SuggestedPrepMinutes, _appSettings.UseServerSuggestedPrepTime, suppressedToday);
        AppLogger.Info("Notification",
            $"말풍선 판정: {(bubble is not null ? "노출" : "미노출")} — suggested={o.SuggestedPrepMinutes?.ToString() ?? "없음"}분, " +
            "서버추천사용=" + _appSettings.UseServerSuggestedPrepTime + $", 오늘수락이력={suppressedToday}, " +
            "storeHistory=" + (o.SuggestedBasedOnStoreHistory?.ToString() ?? "없음") + $" (order {o.OrderId})");
        return bubble;
    }

    /// <summary>
    /// Has no state, so it can be checked alone: (15, true, false) gives 15, while (15, true, true)
    /// or (null, true, false) gives null.
    /// </summary>
    public static int? ResolveBubbleMinutesCore(int? suggestedMinutes, bool useServerSuggested, bool suppressedToday)
    {
        // 추천값이 없거나 서버 추천을 쓰지 않거나 오늘 수락 이력이 있으면 말풍선을 숨긴다.
        if (suggestedMinutes is null || !useServerSuggested || suppressedToday) return null;
        return suggestedMinutes;
    }

    private void CreateWindow(PendingNotification front)
    {
        _notificationVm = new ViewModels.Notification.NotificationViewModel
        {
            OrderId = front.OrderId,
            OrderNumber = front.OrderNumber,
            Quantity = front.Quantity,
            Price = front.Price,
            Title = front.Title,
            PrepTime = _appSettings.ResolveDefaultPrepMinutes(front.SuggestedPrepMinutes),
            SuggestedPrepMinutes = ResolveBubbleMinutes(front),
            SuggestedBasedOnStoreHistory = front.SuggestedBasedOnStoreHistory
        };

        // The lookup of the order's suggestion must run before RemoveAll drops the order.
        // Otherwise the suppression for today would never be recorded.
        _notificationVm.OnAccept += (id, prepTime) =>
        {
            if (_disposed) return;
            // 서버 추천 시간이 있던 주문을 수락하면 오늘 수락 이력으로 기록한다.
            if (_queue.FirstOrDefault(p => p.OrderId == id)?.SuggestedPrepMinutes != null)
            {
                _appSettings.RecordSuggestBubbleAcceptedToday();
            }
            // Listeners are raised before the order is removed, so the popup moves on only after
            // they return.
            OnAcceptOrder?.Invoke(id, prepTime);
            _queue.RemoveAll(p => p.OrderId == id);
            RefreshPopup();
        };
        _notificationVm.OnReject += id =>
        {
            if (_disposed) return;
            OnRejectOrder?.Invoke(id);
            _queue.RemoveAll(p => p.OrderId == id);
            RefreshPopup();
        };
        _notificationVm.OnClose += () =>
        {
            // The id is read from the view model when the window closes, not captured when it was
            // created, because UpdateVm replaces it. Only the displayed order is dropped; any
            // others remain for RefreshPopup to show.
            var idToRemove = _notificationVm?.OrderId;
            if (!string.IsNullOrEmpty(idToRemove))
            {
                _queue.RemoveAll(p => p.OrderId == idToRemove);
            }
            RefreshPopup();
        };

        _notificationWindow = new Views.Notification.NotificationWindow
        {
            DataContext = _notificationVm
        };

        // 우측 상단에 배치
        _notificationWindow.Opened += (_, _) =>
        {
            var screen = _notificationWindow.Screens.Primary;
            if (screen != null)
            {
                var workArea = screen.WorkingArea;
                var scaling = screen.Scaling;
                _notificationWindow.Position = new PixelPoint(
                    workArea.Right - (int)(330 * scaling),
                    workArea.Y + 10);
            }
        };

        _notificationWindow.Show();

        AppLogger.Info("Notification", $"Showing: {front.OrderNumber}");
    }

    /// <summary>
    /// Clears the whole queue, not just the shown order, so every pending order is discarded.
    /// Nulling the fields makes the next RefreshPopup build a fresh window.
    /// </summary>
    public void HideNotification()
    {
        _queue.Clear();
        _notificationWindow?.Close();
        _notificationWindow = null;
        _notificationVm = null;
        if (_sirenOn)
        {
            _audio.Stop();
            _sirenOn = false;
        }
    }

    // 서비스 마무리 - 이벤트 구독 해제 + 오디오 리소스 해제
    public void Dispose()
    {
        // Setting the flag under the lock means a posted work item either finishes before disposal
        // or sees _disposed and skips its action.
        lock (_lifetimeLock)
        {
            if (_disposed) return;
            _disposed = true;

            _eventService.NewOrder -= OnNewOrder;
            _eventService.OrderStatusChange -= OnOrderStatusChange;
            HideNotification();
            // The audio is disposed even when the caller supplied it.
            _audio.Dispose();
            _autoAccepted.Clear();
        }
    }

    /// <summary>
    /// The action runs synchronously while the lock is held, so long work inside it delays Dispose.
    /// </summary>
    private void WhileActive(Action action)
    {
        lock (_lifetimeLock)
        {
            if (!_disposed) action();
        }
    }

    /// <summary>
    /// A non-string value comes back as its raw JSON text, so a numeric id 42 becomes "42". A
    /// missing property gives an empty string.
    /// </summary>
    private static string SafeGetString(System.Text.Json.JsonElement el, string prop)
        => el.TryGetProperty(prop, out var p) ? (p.ValueKind == JsonValueKind.String ? (p.GetString() ?? "") : p.ToString()) : "";

    /// <summary>
    /// A missing or non-numeric value gives 0.
    /// </summary>
    private static decimal SafeGetDecimal(System.Text.Json.JsonElement el, string prop)
        => el.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDecimal() : 0;

    /// <summary>
    /// Snapshot of the parsed order fields. It stays in the queue until the order is accepted,
    /// rejected, closed, changed in status or cleared.
    /// </summary>
    private sealed record PendingNotification(string OrderId, string OrderNumber, int Quantity, decimal Price, string Title, int? SuggestedPrepMinutes, bool? SuggestedBasedOnStoreHistory);

}
