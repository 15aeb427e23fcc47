using System.Text.Json;
using welretec.Models;
using welretec.Services.Api;
using welretec.Services.Polling;
using welretec.Services.WebSocket;

namespace welretec.Tests.Orders;

/// <summary>
/// The polling fallback, wired as MainWindowViewModel wires it: the ongoing list and the order detail from
/// OrderApiService, the synthetic events raised through the event service. The clock is handed to each evaluation.
/// </summary>
[Collection("server")]
public class PollingFallbackTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly StubServerFixture _server;

    public PollingFallbackTests(StubServerFixture server) => _server = server;

    /// <summary>Every synthetic event, as "new:id" or "change:id[:status]".</summary>
    private static List<string> Record(OrderEventService link, List<SocketEvent> raw)
    {
        var seen = new List<string>();
        link.NewOrder += (_, e) => { raw.Add(e); seen.Add("new:" + Order(e).GetProperty("id").GetString()); };
        link.OrderStatusChange += (_, e) =>
        {
            raw.Add(e);
            var order = Order(e);
            seen.Add("change:" + order.GetProperty("id").GetString()
                + (order.TryGetProperty("status", out var s) ? ":" + s.GetString() : ""));
        };
        return seen;
    }

    private static JsonElement Order(SocketEvent e) => e.Data!.Value.GetProperty("order");

    [Fact]
    public async Task After_a_minute_offline_polls_raise_new_changed_vanished_and_first_seen_orders()
    {
        var api = await OrderStand.ApiAsync(_server);
        using var link = new OrderEventService(); // never connected: the socket is down
        var raw = new List<SocketEvent>();
        var seen = Record(link, raw);
        using var polling = new OrderPollingFallbackService(link, api.GetOngoingOrderSnapshotsAsync,
            link.RaiseSyntheticNewOrder, link.RaiseSyntheticOrderStatusChange, api.GetOrderDetailRawAsync);

        var (pending, _) = await OrderStand.PlaceAsync(_server);
        var (waiting, _) = await OrderStand.PlaceAsync(_server);
        var (accepted, _) = await OrderStand.PlaceAsync(_server, status: "ACCEPTED");

        await polling.EvaluateAsync(T0);
        await polling.EvaluateAsync(T0.AddSeconds(59));
        Assert.Empty(seen);
        Assert.False(link.FallbackPollingActive);

        await polling.EvaluateAsync(T0.AddSeconds(60));
        Assert.True(link.FallbackPollingActive);
        Assert.Contains("new:" + pending, seen);
        Assert.Contains("new:" + waiting, seen);
        Assert.Contains("change:" + accepted, seen); // first seen, not pending: a list refresh by id
        seen.Clear();

        await api.AcceptOrderAsync(pending, 10);
        await api.CompletePickupAsync(accepted);
        var (late, lateNumber) = await OrderStand.PlaceAsync(_server);
        await polling.EvaluateAsync(T0.AddSeconds(75)); // within the 30 s interval
        Assert.Empty(seen);

        link.NotifyOngoingOrdersChanged(); // as an accept from the popup does: poll at the next evaluation
        await polling.EvaluateAsync(T0.AddSeconds(80));
        Assert.Contains("change:" + pending + ":ACCEPTED", seen);
        Assert.Contains("change:" + accepted, seen); // gone from the list, was not pending: by id only
        Assert.Contains("new:" + late, seen);
        Assert.DoesNotContain("new:" + waiting, seen); // still pending: announced once only
        seen.Clear();

        await OrderStand.CustomerCancelAsync(_server, late);
        raw.Clear();
        await polling.EvaluateAsync(T0.AddSeconds(110));
        // Gone while pending: its detail is fetched, so the acceptance-timeout toast can name it.
        Assert.Equal(["change:" + late + ":CANCELED"], seen);
        Assert.True(OrderApiService.TryGetAcceptanceTimeoutCancel(raw[0].Data!.Value, out var number));
        Assert.Equal(lateNumber, number);
    }

    [Fact]
    public async Task A_quiet_first_poll_refreshes_once_and_a_reconnect_starts_a_fresh_baseline()
    {
        var link = new FakeLink();
        var ongoing = new List<PolledOrder>();
        var events = new List<string>();
        using var polling = new OrderPollingFallbackService(link, () => Task.FromResult(ongoing.ToList()),
            e => events.Add("new:" + Order(e).GetProperty("id").GetString()),
            e => events.Add("change:" + Order(e).GetProperty("id").GetString()));

        await polling.EvaluateAsync(T0);
        await polling.EvaluateAsync(T0.AddSeconds(60));
        await polling.EvaluateAsync(T0.AddSeconds(90));
        Assert.Equal(["change:" + OrderPollingFallbackService.BaselineRefreshOrderId], events);

        ongoing.Add(Polled("""{"id":"9001","status":"PAYMENT_COMPLETED"}"""));
        await polling.EvaluateAsync(T0.AddSeconds(120));
        Assert.Equal("new:9001", events[^1]);

        link.IsConnected = true;
        await polling.EvaluateAsync(T0.AddSeconds(150));
        Assert.False(link.FallbackPollingActive);

        link.IsConnected = false;
        events.Clear();
        await polling.EvaluateAsync(T0.AddSeconds(165));
        await polling.EvaluateAsync(T0.AddSeconds(224));
        Assert.Empty(events); // a new minute offline is needed first
        await polling.EvaluateAsync(T0.AddSeconds(225));
        Assert.True(link.FallbackPollingActive);
        Assert.Equal(["new:9001"], events); // announced again: the baseline starts empty
    }

    private static PolledOrder Polled(string json)
    {
        var el = JsonDocument.Parse(json).RootElement;
        return new PolledOrder(OrderApiService.ParseOrder(el), el);
    }

    /// <summary>A link whose connection the test switches.</summary>
#pragma warning disable CS0067 // the polling service only reads IsConnected and sets FallbackPollingActive
    private sealed class FakeLink : IOrderEventService
    {
        public event EventHandler<SocketEvent>? NewOrder, OrderStatusChange, OperationStatusChange;
        public event EventHandler? Connected, OngoingOrdersChanged;
        public bool IsConnected { get; set; }
        public bool FallbackPollingActive { get; set; }
    }
#pragma warning restore CS0067
}
