/*
 * Drives the new-order popup of NotificationService on the stub server's live order link.
 * WithPopup builds a Popup harness, connects its link for the account, runs the test and disposes
 * the harness. The harness wires accept and reject handlers to OrderApiService and records every
 * NotificationWindow as it gets its view model. It counts sound calls through RecordingSound and
 * turns each handler call into a keyed completion that Finished awaits. Tests place orders on the
 * stub server, wait for the popup to show them, press its buttons with simulated mouse events,
 * then read the order back from the server.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using welretec.Models;
using welretec.Services;
using welretec.Services.Api;
using welretec.Services.Notification;
using welretec.Services.WebSocket;
using welretec.ViewModels.Notification;
using welretec.Views.Notification;

namespace welretec.Tests.Orders;

/// <summary>
/// The new-order popup: NotificationService on the live link, its window clicked headless, accept and reject wired
/// to OrderApiService as MainWindowViewModel.SetupNotifications wires them.
/// </summary>
[Collection("server")]
public class NewOrderPopupTests
{
    /// <summary>
    /// Injected by xUnit; the "server" collection keeps these tests from running in parallel with
    /// others on the same stub server.
    /// </summary>
    private readonly StubServerFixture _server;

    public NewOrderPopupTests(StubServerFixture server) => _server = server;

    [AvaloniaFact]
    public Task Accept_sends_the_chosen_minutes_and_closes_the_popup() => WithPopup(async p =>
    {
        // The order carries a suggested time of 20 minutes, so the popup starts there.
        var (id, number) = await OrderStand.PlaceAsync(_server, suggestedMinutes: 20);
        var (window, vm) = await p.ShownAsync(id);
        Assert.Equal((number, 20, 20), (vm.OrderNumber, vm.PrepTime, vm.SuggestedPrepMinutes));
        // The repeating alert started once when the popup appeared.
        Assert.Equal(1, p.Sound.Repeats);
        // The window's StaticResources resolved: 수락 wears the program's carrot brush, not the theme's grey.
        Assert.Equal(Color.Parse("#FF6F0F"), ((ISolidColorBrush)Find(window, "수락").Background!).Color);

        // One press of "+" takes 20 to 25 minutes, which is the pickup range asserted below.
        Click(window, "+");
        Click(window, "수락");
        // Waits for the accept handler's API call, so the order can be read back in its new state.
        await p.Finished("accept:" + id);

        var order = await p.Api.GetOrderDetailAsync(id);
        Assert.Equal(OrderStatus.Accepted, order!.Status);
        // The range allows for the seconds elapsed since the accept.
        Assert.InRange((order.ExpectedPickupAt!.Value - DateTime.Now).TotalMinutes, 24, 25.1);
        Assert.False(window.IsVisible);
        // Closing the popup stopped the alert once.
        Assert.Equal(1, p.Sound.Stops);
        // The suggestion was taken: its bubble is not shown again today.
        Assert.True(p.Settings.IsSuggestBubbleSuppressedToday());
    });

    [AvaloniaFact]
    public Task Orders_queue_one_at_a_time_leave_on_a_status_change_and_reject_cancels_with_STORE_ISSUE() => WithPopup(async p =>
    {
        var (first, _) = await OrderStand.PlaceAsync(_server);
        var (second, _) = await OrderStand.PlaceAsync(_server);
        var (third, _) = await OrderStand.PlaceAsync(_server);
        // Only the first order is shown; the other two wait behind it.
        var (window, vm) = await p.ShownAsync(first);
        await OrderStand.Until(() => vm.PendingMoreCount == 2, "two more waiting");
        Assert.Equal("외 2건 대기", vm.PendingMoreText);

        // A customer cancel on the stub server changes the order's status, which removes it from
        // the queue.
        await OrderStand.CustomerCancelAsync(_server, second);
        await OrderStand.Until(() => vm.PendingMoreCount == 1, "the cancelled order to leave the queue");

        Click(window, "거부");
        // Reject cancels through the handler with the reason STORE_ISSUE.
        await p.Finished("reject:" + first);
        var rejected = await p.Api.GetOrderDetailAsync(first);
        Assert.Equal((OrderStatus.Canceled, CancelReason.StoreIssue), (rejected!.Status, rejected.CancelReason));
        // After the reject, the same view model now holds the third order and nothing is left
        // waiting.
        Assert.Equal((third, 0), (vm.OrderId, vm.PendingMoreCount)); // the same window shows the next one

        // Closing the window answers nothing: the third order is still unpaid-for action, left in
        // PaymentCompleted.
        Click(window, "닫기");
        Assert.False(window.IsVisible);
        Assert.Equal(OrderStatus.PaymentCompleted, (await p.Api.GetOrderDetailAsync(third))!.Status);
        // Across the whole queue, the alert started once and stopped once.
        Assert.Equal((1, 1), (p.Sound.Repeats, p.Sound.Stops));
    });

    [AvaloniaFact]
    public Task Auto_accept_accepts_once_with_the_resolved_minutes_and_shows_no_popup() => WithPopup(async p =>
    {
        // With auto-accept on, the service accepts without opening any window.
        p.Settings.AutoAcceptOrdersEnabled = true;
        // The suggested 12 minutes is used for auto-accept, matching the 11–12.1 range below.
        var (id, _) = await OrderStand.PlaceAsync(_server, suggestedMinutes: 12);
        await p.Finished("accept:" + id);

        var order = await p.Api.GetOrderDetailAsync(id);
        Assert.Equal(OrderStatus.Accepted, order!.Status);
        Assert.InRange((order.ExpectedPickupAt!.Value - DateTime.Now).TotalMinutes, 11, 12.1);

        // The same order announced again (socket and polling both) is not accepted twice.
        p.Link.RaiseSyntheticNewOrder(new SocketEvent
        {
            EventType = "newOrder", Data = JsonSerializer.SerializeToElement(new { order = new { id } }),
        });
        // Runs any handling the event queued before counting.
        Dispatcher.UIThread.RunJobs();
        // Still one accept: the repeated order was not accepted again.
        Assert.Equal(1, p.Accepts);
        Assert.Empty(p.Windows);
        // Auto-accept played the sound once and never started the repeating alert.
        Assert.Equal((1, 0), (p.Sound.Plays, p.Sound.Repeats));
    });

    private static Button Find(Window window, string label)
    {
        // Flushes the dispatcher so the button reflects the current order. Single throws unless
        // exactly one button has the label.
        Dispatcher.UIThread.RunJobs();
        return window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == label);
    }

    /// <summary>Presses a button of the popup with the mouse, the way the user does.</summary>
    private static void Click(Window window, string label)
    {
        var button = Find(window, label);
        // The button's centre, in window coordinates, for the headless mouse press.
        var at = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // Runs the click handlers and whatever they queued.
        Dispatcher.UIThread.RunJobs();
    }

    private async Task WithPopup(Func<Popup, Task> body)
    {
        // Creating the harness subscribes the window watch and wires the handlers before anything
        // connects.
        var popup = new Popup(await OrderStand.AccountAsync(_server));
        try
        {
            // Connects before the body runs, so orders placed by the test reach the service
            // through the link.
            await popup.Link.ConnectAsync(popup.Account);
            await body(popup);
        }
        finally { await popup.DisposeAsync(); }
    }

    private sealed class Popup : IAsyncDisposable
    {
        /// <summary>Where the settings' background saves go (never loaded back), in the test output, not the user's data.</summary>
        private static readonly string SettingsDir = Path.Combine(AppContext.BaseDirectory, "popup-settings");
        /// <summary>
        /// The class handler that fills Windows; disposing it unsubscribes it.
        /// </summary>
        private readonly IDisposable _windowWatch;

        public readonly AccountInfo Account;
        public readonly OrderEventService Link = new();
        public readonly RecordingSound Sound = new();
        public readonly AppSettingsService Settings;
        public readonly NotificationService Service;
        public readonly OrderApiService Api;
        /// <summary>
        /// Every NotificationWindow whose DataContext changes while the watch is subscribed, in the
        /// order the changes happen.
        /// </summary>
        public readonly List<NotificationWindow> Windows = [];
        /// <summary>
        /// Incremented atomically by the accept handler.
        /// </summary>
        public int Accepts;
        /// <summary>The API calls of the handlers, as "accept:id" / "reject:id".</summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource> _calls = new();

        public Popup(AccountInfo account)
        {
            Account = account;
            // Settings persist under the test output directory.
            Settings = new AppSettingsService(new LocalStorageService(SettingsDir));
            Api = new OrderApiService(new ApiClient(account));
            // Each popup window the service opens, as it is handed its view model.
            _windowWatch = StyledElement.DataContextProperty.Changed.AddClassHandler<NotificationWindow>((w, _) => Windows.Add(w));
            Service = new NotificationService(Link, account, Settings, Sound);

            // As MainWindowViewModel.SetupNotifications.
            Service.OnAcceptOrder += (orderId, prepTime) => Track("accept:" + orderId, async () =>
            {
                // Counted before the API call, so a repeated accept would show even if its call
                // failed.
                Interlocked.Increment(ref Accepts);
                await Api.AcceptOrderAsync(orderId, prepTime);
                // Records the minutes used; the suggest-bubble check in the first test reads the
                // settings this writes to.
                Settings.RecordAcceptedPrepMinutes(prepTime);
                // Signals that the ongoing orders changed, as the app does after an accept.
                Link.NotifyOngoingOrdersChanged();
            });
            Service.OnRejectOrder += orderId => Track("reject:" + orderId, async () =>
            {
                await Api.CancelOrderAsync(orderId, "STORE_ISSUE");
                Link.NotifyOngoingOrdersChanged();
            });
        }

        /// <summary>
        /// GetOrAdd lets Finished wait on a key before or after the handler completes it.
        /// RunContinuationsAsynchronously keeps the test's continuation from running inline on the
        /// completing thread.
        /// </summary>
        private TaskCompletionSource Call(string key) =>
            _calls.GetOrAdd(key, _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));

        /// <summary>
        /// async void because it runs from an event handler. The try/catch moves any failure into
        /// the keyed task, so Finished throws it instead of the exception being lost.
        /// </summary>
        private async void Track(string key, Func<Task> call)
        {
            try { await call(); Call(key).TrySetResult(); }
            catch (Exception ex) { Call(key).TrySetException(ex); }
        }

        /// <summary>Waits for a handler's API call to finish; throws its failure.</summary>
        public Task Finished(string key) => Call(key).Task.WaitAsync(OrderStand.Timeout);

        /// <summary>The popup once it shows the order.</summary>
        public async Task<(NotificationWindow, NotificationViewModel)> ShownAsync(string orderId)
        {
            // Exactly one window, visible and showing this order; a second window would keep the
            // condition false until the timeout.
            await OrderStand.Until(() => Windows.Count == 1 && Windows[0].IsVisible
                && ((NotificationViewModel)Windows[0].DataContext!).OrderId == orderId, "the popup for " + orderId);
            return (Windows[0], (NotificationViewModel)Windows[0].DataContext!);
        }

        /// <summary>
        /// Disposes the service first, then disconnects the link, then stops watching windows.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Service.Dispose();
            await Link.DisconnectAsync();
            _windowWatch.Dispose();
        }
    }

    /// <summary>
    /// Counts sound calls instead of playing anything; Plays is incremented atomically.
    /// </summary>
    private sealed class RecordingSound : INotificationSound
    {
        public int Plays, Repeats, Stops;
        /// <summary>
        /// Stored but not used by the tests.
        /// </summary>
        public float Volume { get; set; }
        public void PlayOnce() => Interlocked.Increment(ref Plays);
        public void StartRepeating() => Repeats++;
        public void Stop() => Stops++;
        public void Dispose() { }
    }
}
