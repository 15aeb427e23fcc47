/*
 * Checks rules of OrderManagementViewModel without a view: the new-order sort, the UTC ranges sent
 * for finished orders, the 90-day calendar limits, preparation-time bounds and the re-notify
 * limit. Each test runs inside With, which builds the view model on a RecordingApi around the stub
 * server's order API, awaits its first load and always leaves it. RecordingApi forwards every
 * call. It also records the range and sort of each finished-list query, and can make detail reads
 * return null. Orders are seeded through PlaceAsync, which posts a one-item order merged with
 * per-test options.
 */
using System.ComponentModel;
using Avalonia.Headless.XUnit;
using welretec.Models;
using welretec.Services;
using welretec.Services.Api;
using welretec.Tests.Orders;
using welretec.ViewModels.OrderManagement;

namespace welretec.Tests.OrderManagement;

/// <summary>The view model's rules the screen's jobs rest on, against the stand-in.</summary>
[Collection("server")]
public class OrderManagementRulesTests
{
    /// <summary>
    /// Injected by xUnit and shared with the other tests of the "server" collection, which do not
    /// run in parallel with these.
    /// </summary>
    private readonly StubServerFixture _server;

    public OrderManagementRulesTests(StubServerFixture server) => _server = server;

    [AvaloniaFact]
    public async Task New_orders_list_oldest_first_until_the_sort_is_toggled() => await With(async (vm, _) =>
    {
        // orderedMinutesAgo backdates the order time on the stub server, so the two orders differ
        // in age by 18 minutes.
        var older = await PlaceAsync(new { orderedMinutesAgo = 20 });
        var newer = await PlaceAsync(new { orderedMinutesAgo = 2 });
        // Reloads so that both seeded orders are in NewOrders.
        await vm.LoadOngoingOrdersAsync();
        // By default the older order is listed first.
        Assert.True(Index(vm, older) < Index(vm, newer));

        // One toggle reverses the order of the same list.
        await vm.ToggleNewSortCommand.ExecuteAsync(null);
        Assert.True(Index(vm, older) > Index(vm, newer));
    });

    [AvaloniaFact]
    public async Task Finished_orders_are_asked_for_by_whole_local_days_and_the_calendar_spans_the_last_90_days() =>
        await With(async (vm, api) =>
        {
            var today = DateTime.Today;
            // The query runs from yesterday 00:00 local to one second before today 00:00 local,
            // converted to UTC. The sort defaults to DESC.
            await vm.SetFinishedDateFilterCommand.ExecuteAsync("1"); // 어제
            Assert.Equal((Utc(today.AddDays(-1)), Utc(today.AddSeconds(-1)), "DESC"), api.Finished[^1]);
            // Toggling re-queries the same range in ASC; that sort persists into the custom range
            // below.
            await vm.ToggleFinishedSortCommand.ExecuteAsync(null);
            Assert.Equal("ASC", api.Finished[^1].Sort);

            // "3" opens the calendar instead of querying at once.
            await vm.SetFinishedDateFilterCommand.ExecuteAsync("3"); // 기간선택
            Assert.True(vm.IsCalendarOpen);
            // The calendar opens on the current month, and no later month can be shown.
            Assert.False(vm.CalNextEnabled);
            // Cells with Day 0 are padding. A real day is disabled exactly when it is after today.
            Assert.All(vm.CalendarDays.Where(d => d.Day != 0), d => Assert.Equal(d.Date > today, d.IsDisabled));
            // The first click picks today.
            vm.SelectCalendarDay(Day(vm, today));

            // Back to the month of the earliest day (today − 89), and no further.
            var earliest = today.AddDays(-89);
            // Steps back one month per command until the month holding the earliest allowed day is
            // shown.
            while (vm.CalYear != earliest.Year || vm.CalMonth != earliest.Month)
                vm.PrevCalendarMonthCommand.Execute(null);
            // The month of today − 89 is the earliest that can be shown.
            Assert.False(vm.CalPrevEnabled);
            // When the earliest day is the 1st, that month has no earlier day to try.
            if (earliest.Day > 1)
            {
                // The day before the earliest allowed day is disabled. Clicking it must leave the
                // selection unchanged, which the summary check below proves.
                var tooEarly = Day(vm, earliest.AddDays(-1));
                Assert.True(tooEarly.IsDisabled);
                vm.SelectCalendarDay(tooEarly);
            }
            // The earlier second click becomes the start: 90 days, both ends included.
            vm.SelectCalendarDay(Day(vm, earliest));
            Assert.Equal((earliest.ToString("yyyy.MM.dd"), today.ToString("yyyy.MM.dd")), (vm.CalSummaryStart, vm.CalSummaryEnd));

            // Applying closes the calendar, sets the label and queries from the start day's 00:00
            // to the end day's 23:59:59 local, still sorted ASC.
            await vm.ApplyCalendarCommand.ExecuteAsync(null);
            Assert.False(vm.IsCalendarOpen);
            Assert.Equal($"{earliest:M.dd} – {today:M.dd}", vm.CustomRangeLabel);
            Assert.Equal((Utc(earliest), Utc(today.AddDays(1).AddSeconds(-1)), "ASC"), api.Finished[^1]);
        });

    [AvaloniaFact]
    public async Task Prep_time_steps_by_5_within_5_to_40_and_re_notify_stops_at_its_maximum() => await With(async (vm, api) =>
    {
        // Ten steps down clamp at 5.
        for (var i = 0; i < 10; i++) vm.DecreasePrepTimeCommand.Execute(null);
        Assert.Equal(5, vm.PrepTime);
        vm.IncreasePrepTimeCommand.Execute(null);
        // One step up adds 5.
        Assert.Equal(10, vm.PrepTime);
        // Ten more steps would reach 60 but clamp at 40.
        for (var i = 0; i < 10; i++) vm.IncreasePrepTimeCommand.Execute(null);
        Assert.Equal(40, vm.PrepTime);

        // The stub server seeds this order directly in the accepted state, so it lists under
        // in-progress.
        var id = await PlaceAsync(new { status = "ACCEPTED" });
        await vm.LoadOngoingOrdersAsync();
        // The detail read fails, so nothing re-selects the order after 조리완료: the button must come
        // on from the action's own end.
        api.DetailFails = true;
        // Selected through the property, as a click would do.
        vm.SelectedOrder = vm.InProgressOrders.Single(o => o.Id == id);
        var canRenotify = new List<bool>();
        // Records each CanRenotify change notification, to prove the button is enabled by the
        // action itself.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.CanRenotify)) canRenotify.Add(vm.CanRenotify);
        };
        await vm.CompletePreparationCommand.ExecuteAsync(null);
        // The last notification raised while completing turned the button on.
        Assert.True(canRenotify[^1]);
        // The counter starts at 0 of a maximum of 2.
        Assert.Equal("조리완료 재알림(0/2)", vm.RenotifyButtonText);

        // Three presses against a maximum of 2: the third changes nothing, either here or on the
        // server.
        for (var i = 0; i < 3; i++) await vm.RenotifyCommand.ExecuteAsync(null);
        Assert.Equal("조리완료 재알림(2/2)", vm.RenotifyButtonText);
        Assert.False(vm.CanRenotify);
        // The server counted two re-notifications, not three.
        Assert.Equal(2, (await (await OrderStand.ApiAsync(_server)).GetOrderDetailAsync(id))!.RenotifyCount);
    });

    /// <summary>
    /// Converts local time to UTC with milliseconds and a Z suffix, the form the recorded query is
    /// compared against.
    /// </summary>
    private static string Utc(DateTime local) => local.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

    /// <summary>
    /// Only real cells (Day ≠ 0) match. Single throws if the date is not in the shown month.
    /// </summary>
    private static CalendarDay Day(OrderManagementViewModel vm, DateTime date) =>
        vm.CalendarDays.Single(d => d.Day != 0 && d.Date == date.Date);

    /// <summary>
    /// Position in NewOrders, or -1 if the order is absent.
    /// </summary>
    private static int Index(OrderManagementViewModel vm, string id) =>
        vm.NewOrders.Select(o => o.Id).ToList().IndexOf(id);

    /// <summary>A customer's one-item order; the extra fields are POST /stub/orders options.</summary>
    private async Task<string> PlaceAsync(object extra)
    {
        // A 4,500 one-item order for the test store.
        var body = new Dictionary<string, object>
        {
            ["accountId"] = OrderStand.StoreId,
            ["items"] = new[] { new { name = "아메리카노", price = 4500, quantity = 1 } },
        };
        // Copies each public property of the anonymous options object into the body, overriding a
        // base key with the same name.
        foreach (PropertyDescriptor p in TypeDescriptor.GetProperties(extra)) body[p.Name] = p.GetValue(extra)!;
        // The stub server's reply carries the new order's id.
        return (await OrderStand.PostAsync(_server, "/stub/orders", body)).GetProperty("id").GetString()!;
    }

    private async Task With(Func<OrderManagementViewModel, RecordingApi, Task> body)
    {
        var account = await OrderStand.AccountAsync(_server);
        var api = new RecordingApi(await OrderStand.ApiAsync(_server));
        // The named argument swaps in the recording API while keeping the view model's other
        // defaults.
        var vm = new OrderManagementViewModel(new NavigationService(), account, orderApi: api);
        try
        {
            await vm.InitializeTask;
            // The view model is left in finally even when the body fails, ending its timers.
            await body(vm, api);
        }
        finally { vm.OnNavigationLeave(); }
    }

    /// <summary>The stand-in's order API, noting the finished-list queries; its detail reads can be made to fail.</summary>
    private sealed class RecordingApi(OrderApiService inner) : IOrderApiService
    {
        /// <summary>
        /// Queries in call order; the tests read the latest with [^1].
        /// </summary>
        public readonly List<(string From, string To, string Sort)> Finished = [];
        /// <summary>
        /// Set by a test to make detail reads look like failed reads.
        /// </summary>
        public bool DetailFails;

        public Task<List<Order>> GetFinishedOrdersAsync(string from, string to, string sortType = "DESC")
        {
            Finished.Add((from, to, sortType));
            return inner.GetFinishedOrdersAsync(from, to, sortType);
        }

        /// <summary>
        /// Returns null instead of the order when DetailFails is set.
        /// </summary>
        public Task<Order?> GetOrderDetailAsync(string orderId) =>
            DetailFails ? Task.FromResult<Order?>(null) : inner.GetOrderDetailAsync(orderId);

        /// <summary>
        /// The remaining calls pass straight through to the stub server.
        /// </summary>
        public Task<OrderCount> GetOrderCountAsync() => inner.GetOrderCountAsync();
        public Task<List<Order>> GetOngoingOrdersAsync() => inner.GetOngoingOrdersAsync();
        public Task AcceptOrderAsync(string orderId, int minutes) => inner.AcceptOrderAsync(orderId, minutes);
        public Task CompletePreparationAsync(string orderId) => inner.CompletePreparationAsync(orderId);
        public Task CompletePickupAsync(string orderId) => inner.CompletePickupAsync(orderId);
        public Task CancelOrderAsync(string orderId, string reason) => inner.CancelOrderAsync(orderId, reason);
        public Task RenotifyPreparationCompleteAsync(string orderId) => inner.RenotifyPreparationCompleteAsync(orderId);
        public Task<CustomerPhoneNumber?> GetCustomerPhoneNumberAsync(string orderId) => inner.GetCustomerPhoneNumberAsync(orderId);
    }
}
