/*
 * Feeds hand-written JSON to OrderApiService.ParseOrder and checks how each field is read when the
 * server sends it in different shapes. The shapes are numeric or string ids, string or object
 * cancel reasons, a preparation time given as a timestamp or as a number, and discounts taken from
 * nested, top-level or legacy locations. No server is involved; each case is one JSON literal
 * traced to the resulting Order.
 */
using System.Text.Json;
using welretec.Models;
using welretec.Services.Api;

namespace welretec.Tests.Orders;

/// <summary>OrderApiService.ParseOrder: the shapes the server may send for one field, and their fallbacks.</summary>
public class ParseOrderTests
{
    private static Order Parse(string json) => OrderApiService.ParseOrder(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void Id_status_cancel_reason_and_preparation_time_are_read_from_each_shape()
    {
        // A numeric id becomes the string "300042". A status the enum does not know falls back to
        // PaymentCompleted. A timestamp in estimatedPreparationTime fills ExpectedPickupAt,
        // converted to local time, and leaves EstimatedPreparationTime null.
        var a = Parse("""{"id":300042,"status":"REFUNDED","cancelReason":"CUSTOMER_REQUEST","estimatedPreparationTime":"2026-07-06T12:15:00+09:00"}""");
        Assert.Equal("300042", a.Id);
        Assert.Equal(OrderStatus.PaymentCompleted, a.Status); // unknown status
        Assert.Equal(CancelReason.CustomerContact, a.CancelReason);
        Assert.Equal(new DateTimeOffset(2026, 7, 6, 12, 15, 0, TimeSpan.FromHours(9)).LocalDateTime, a.ExpectedPickupAt);
        Assert.Null(a.EstimatedPreparationTime);

        // A plain number in estimatedPreparationTime fills EstimatedPreparationTime instead. In
        // the object reason, "type" is numeric, so "code" is the first string field.
        var b = Parse("""{"status":"CANCELED","cancelReason":{"type":7,"code":"SOLD_OUT"},"estimatedPreparationTime":20}""");
        Assert.Equal(OrderStatus.Canceled, b.Status);
        Assert.Equal(CancelReason.SoldOut, b.CancelReason); // first string field of the object
        Assert.Equal(20, b.EstimatedPreparationTime);
        Assert.Null(b.ExpectedPickupAt);

        // The empty cancelReason object yields nothing, so the reason is taken from
        // canceledReason, where ACCEPTANCE_TIMEOUT maps to StoreIssue.
        var c = Parse("""{"status":"canceled","cancelReason":{},"canceledReason":"ACCEPTANCE_TIMEOUT"}""");
        Assert.Equal(OrderStatus.PaymentCompleted, c.Status); // case-sensitive
        Assert.Equal(CancelReason.StoreIssue, c.CancelReason);

        // An unrecognised reason code gives null rather than a default reason.
        Assert.Null(Parse("""{"cancelReason":"SOMETHING_NEW"}""").CancelReason);
    }

    [Fact]
    public void Discounts_and_the_amount_paid_fall_back_through_their_sources()
    {
        // paymentDetail.payAmount (8000) wins over finalPrice (9000). The non-empty
        // paymentDetail.discounts list wins over the top-level one, whose entry is ignored.
        var paid = Parse("""
            {"finalPrice":9000,"paymentDetail":{"payAmount":8000,"discounts":[{"name":"단골","discountAmount":1000,"createdBy":"STORE"}]},
             "discounts":[{"name":"ignored","amount":5}]}
            """);
        Assert.Equal(8000, paid.PayAmount);
        Assert.Equal(("단골", 1000m, DiscountCreatedBy.Store), Single(paid.Discounts));

        // An empty paymentDetail list falls through to the top-level one; amounts and bearers have fallbacks.
        var topLevel = Parse("""
            {"finalPrice":9000,"paymentDetail":{"discounts":[]},
             "discounts":[{"name":"쿠폰","discountAmount":0,"amount":1500,"createdBy":"platform_share"},
                          {"name":"브랜드","discountValue":700,"createdBy":null,"bearerShare":"BRAND"}],
             "orderDiscount":{"name":"legacy","amount":300}}
            """);
        // With no payAmount, PayAmount falls back to finalPrice, 9000.
        Assert.Equal(9000, topLevel.PayAmount);
        // A discountAmount of 0 falls through to amount (1500), and lower-case "platform_share"
        // still maps to Platform. The second entry takes discountValue (700), and its null
        // createdBy falls back to bearerShare. orderDiscount is skipped because the discounts list
        // has entries.
        Assert.Equal([("쿠폰", 1500m, DiscountCreatedBy.Platform), ("브랜드", 700m, DiscountCreatedBy.Brand)],
            topLevel.Discounts.Select(Tuple));

        // An empty orderDiscounts list lets the single legacy orderDiscount through, with its
        // bearer taken from bearerShare.
        var legacy = Parse("""{"orderDiscounts":[],"orderDiscount":{"name":"레거시","discountAmount":0,"amount":300,"bearerShare":"PLATFORM"}}""");
        Assert.Equal(("레거시", 300m, DiscountCreatedBy.Platform), Single(legacy.Discounts));
        // A discount whose amount resolves to 0 is dropped, not kept as a zero line.
        Assert.Empty(Parse("""{"orderDiscount":{"name":"zero","amount":0}}""").Discounts);
    }

    private static (string, decimal, DiscountCreatedBy) Tuple(OrderDiscount d) => (d.Name, d.Amount, d.CreatedBy);

    /// <summary>
    /// Assert.Single fails unless exactly one discount was parsed, then reduces it to a comparable
    /// tuple.
    /// </summary>
    private static (string, decimal, DiscountCreatedBy) Single(List<OrderDiscount> discounts) => Tuple(Assert.Single(discounts));
}
