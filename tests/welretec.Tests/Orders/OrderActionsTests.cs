/*
 * Runs each order-screen action against one store on the stub server through OrderApiService, then
 * reads the order detail back to see what the server recorded. Each test places its own order
 * through OrderStand, so no test relies on state left by another. A refused call arrives as an
 * ApiException that carries the HTTP status.
 */
using welretec.Models;
using welretec.Services.Api;

namespace welretec.Tests.Orders;

/// <summary>The order screen's actions (accept, ready, re-notify, call, hand over, cancel) through OrderApiService.</summary>
[Collection("server")]
public class OrderActionsTests
{
    private readonly StubServerFixture _server;

    public OrderActionsTests(StubServerFixture server) => _server = server;

    [Fact]
    public async Task An_order_is_accepted_made_ready_renotified_and_handed_over()
    {
        var api = await OrderStand.ApiAsync(_server);
        // PlaceAsync defaults to PAYMENT_COMPLETED, so the order starts out waiting for
        // acceptance.
        var (id, _) = await OrderStand.PlaceAsync(_server);

        // The second argument is the preparation time in minutes.
        await api.AcceptOrderAsync(id, 25);
        var order = await api.GetOrderDetailAsync(id);
        Assert.Equal(OrderStatus.Accepted, order!.Status);
        // Sent as an absolute time: now + 25 minutes.
        Assert.InRange((order.ExpectedPickupAt!.Value - DateTime.Now).TotalMinutes, 24, 25.1);

        // The phone number can be read only while the order is open; the end of this test shows it
        // is gone once pickup completes.
        var phone = await api.GetCustomerPhoneNumberAsync(id);
        Assert.StartsWith("050-", phone!.PhoneNumber);
        Assert.True(phone.IsSafeNumber);

        await api.CompletePreparationAsync(id);
        Assert.Equal(OrderStatus.PreparationCompleted, (await api.GetOrderDetailAsync(id))!.Status);

        await api.RenotifyPreparationCompleteAsync(id);
        Assert.Equal(1, (await api.GetOrderDetailAsync(id))!.RenotifyCount);

        await api.CompletePickupAsync(id);
        Assert.Equal(OrderStatus.PickupCompleted, (await api.GetOrderDetailAsync(id))!.Status);
        // The number expires with the order: the screen hides the call button on this failure.
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => api.GetCustomerPhoneNumberAsync(id))).StatusCode);
    }

    [Fact]
    public async Task An_accepted_order_is_cancelled_with_the_chosen_reason()
    {
        var api = await OrderStand.ApiAsync(_server);
        // The order is placed already ACCEPTED, so the cancel runs without going through an accept
        // call first.
        var (id, _) = await OrderStand.PlaceAsync(_server, status: "ACCEPTED");

        // The wire code sent here comes back parsed as CancelReason.TooBusy.
        await api.CancelOrderAsync(id, "TOO_BUSY");

        var order = await api.GetOrderDetailAsync(id);
        Assert.Equal(OrderStatus.Canceled, order!.Status);
        Assert.Equal(CancelReason.TooBusy, order.CancelReason);
    }

    [Fact]
    public async Task A_refused_action_throws_ApiException_with_the_status_and_changes_nothing()
    {
        var api = await OrderStand.ApiAsync(_server);
        var (id, _) = await OrderStand.PlaceAsync(_server);

        // Completing preparation before acceptance is refused with 409, and the next assertion
        // shows the status is left at PaymentCompleted.
        var wrongStep = await Assert.ThrowsAsync<ApiException>(() => api.CompletePreparationAsync(id));
        Assert.Equal(409, wrongStep.StatusCode);
        Assert.Equal(OrderStatus.PaymentCompleted, (await api.GetOrderDetailAsync(id))!.Status);

        // An id the server does not know: the action throws with 404.
        var unknown = await Assert.ThrowsAsync<ApiException>(() => api.AcceptOrderAsync("399999", 15));
        Assert.Equal(404, unknown.StatusCode);
        // The detail read turns the failure into null for the screen.
        Assert.Null(await api.GetOrderDetailAsync("399999"));
    }
}
