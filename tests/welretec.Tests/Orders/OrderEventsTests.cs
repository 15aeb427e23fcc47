/*
 * Connects OrderEventService to the stub server's order socket with a signed-in account and checks
 * which events it raises. The cases are orders and status changes pushed by the server, a
 * reconnect after the server closes every socket, long messages split across several receives, and
 * refused accounts. Handlers run off the test thread, so they write into concurrent queues or use
 * Interlocked. The test polls with OrderStand.Until, which checks every 20 ms for up to 20 s, and
 * never awaits an event directly.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using welretec.Models;
using welretec.Services.WebSocket;

namespace welretec.Tests.Orders;

/// <summary>The real-time link: OrderEventService on the stand-in's order socket.</summary>
[Collection("server")]
public class OrderEventsTests
{
    private readonly StubServerFixture _server;

    public OrderEventsTests(StubServerFixture server) => _server = server;

    /// <summary>
    /// Reads data.order.id from an event's JSON payload; the handlers in this file share it.
    /// </summary>
    private static string OrderId(SocketEvent e) => e.Data!.Value.GetProperty("order").GetProperty("id").GetString()!;

    [Fact]
    public async Task Pushed_new_orders_and_status_changes_are_raised_and_a_closed_link_reconnects()
    {
        var account = await OrderStand.AccountAsync(_server);
        var api = await OrderStand.ApiAsync(_server);
        using var link = new OrderEventService();
        var connects = 0;
        var newOrders = new ConcurrentQueue<string>();
        var changes = new ConcurrentQueue<(string Id, string Status)>();
        // Counts every successful connection, so a count of 2 later on means exactly one reconnect
        // has happened.
        link.Connected += (_, _) => Interlocked.Increment(ref connects);
        link.NewOrder += (_, e) => newOrders.Enqueue(OrderId(e));
        link.OrderStatusChange += (_, e) =>
            changes.Enqueue((OrderId(e), e.Data!.Value.GetProperty("order").GetProperty("status").GetString()!));

        await link.ConnectAsync(account);
        Assert.True(link.IsConnected);
        Assert.Equal(1, connects);

        var (id, _) = await OrderStand.PlaceAsync(_server);
        await OrderStand.Until(() => newOrders.Contains(id), "newOrder");
        await api.AcceptOrderAsync(id, 15);
        // The accept goes out over REST and comes back on the socket as a status change carrying
        // ACCEPTED.
        await OrderStand.Until(() => changes.Contains((id, "ACCEPTED")), "orderStatusChange");

        // The stand-in drops the link: the first retry comes after 1 s ± 20%.
        var dropped = System.Diagnostics.Stopwatch.StartNew();
        await OrderStand.PostAsync(_server, "/stub/socket/close-all", new { });
        await OrderStand.Until(() => connects == 2 && link.IsConnected, "the reconnect");
        // The lower bound of 0.75 s sits just under 0.8 s, the earliest a 1 s retry less 20% can
        // fire. The 5 s upper bound leaves room for the new handshake.
        Assert.InRange(dropped.Elapsed.TotalSeconds, 0.75, 5);
        // A second order proves the new link delivers events, not just that it reports being
        // connected.
        var (second, _) = await OrderStand.PlaceAsync(_server);
        await OrderStand.Until(() => newOrders.Contains(second), "newOrder on the new link");

        await link.DisconnectAsync();
        Assert.False(link.IsConnected);
        using var http = new HttpClient();
        // The server's own socket state is the check that the disconnect really closed the store's
        // socket.
        var open = await http.GetFromJsonAsync<SocketState>(_server.Url + "/stub/socket");
        Assert.DoesNotContain(OrderStand.StoreId, open!.Open);
    }

    [Fact]
    public async Task A_long_Korean_order_arrives_whole()
    {
        var account = await OrderStand.AccountAsync(_server);
        using var link = new OrderEventService();
        var titles = new ConcurrentQueue<string>();
        link.NewOrder += (_, e) => titles.Enqueue(e.Data!.Value.GetProperty("order").GetProperty("title").GetString()!);
        await link.ConnectAsync(account);

        // Each message spans 8 KB receives; one of the three shifts puts a character across the edge.
        var sent = Enumerable.Range(0, 3).Select(k => new string('x', k) + new string('가', 3000)).ToArray();
        // Each '가' is three bytes in UTF-8, so a title is 9000 bytes plus k. Shifting by 0, 1 and
        // 2 bytes covers every alignment of the three-byte characters against a receive boundary.
        foreach (var title in sent)
            await OrderStand.PostAsync(_server, "/stub/orders", new
            {
                accountId = OrderStand.StoreId, status = "PAYMENT_COMPLETED", title,
                items = new[] { new { name = "아메리카노", price = 4500, quantity = 1 } },
            });
        await OrderStand.Until(() => titles.Count == 3, "three newOrder events");
        // Comparing whole arrays checks both that each title arrived intact and that the three
        // arrived in the order they were sent.
        Assert.Equal(sent, titles.ToArray());
        await link.DisconnectAsync();
    }

    [Fact]
    public async Task A_refused_account_raises_Unauthorized_and_is_not_retried()
    {
        var account = await OrderStand.AccountAsync(_server);
        using var link = new OrderEventService();
        var connects = 0;
        var unauthorized = 0;
        link.Connected += (_, _) => Interlocked.Increment(ref connects);
        link.Unauthorized += (_, _) => Interlocked.Increment(ref unauthorized);

        // No store chosen: nothing is dialled.
        await link.ConnectAsync(new AccountInfo { BusinessUserToken = account.BusinessUserToken, CurrentBaId = 0 });
        // Unauthorized is raised even though no socket was opened, and Connected is not raised.
        Assert.Equal((0, 1), (connects, unauthorized));

        // A token the server does not know: it closes the socket with 4001.
        await link.ConnectAsync(new AccountInfo { BusinessUserToken = "stale", CurrentBaId = OrderStand.StoreId });
        await OrderStand.Until(() => unauthorized == 2, "Unauthorized after close 4001");
        await Task.Delay(TimeSpan.FromSeconds(1.5)); // past the first retry (≤ 1.2 s)
        // The stale-token socket did open once before the 4001 close, which accounts for the
        // single Connected. A retry would have made it two.
        Assert.Equal(1, connects);
    }

    /// <summary>
    /// Mirrors the JSON from /stub/socket; Open lists the store ids that hold an open socket.
    /// </summary>
    private sealed record SocketState(bool Refuse, long[] Open);
}
