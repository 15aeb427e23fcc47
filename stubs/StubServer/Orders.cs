// Stand-in for the pickup-merchant orders API, plus the customer side that places, cancels and reprints orders
// (/stub/orders). Not the real service.
using System.Globalization;
using System.Text.Json;
using S = StubServer.StubOrderStatus;

namespace StubServer;

public sealed record AcceptOrderBody(string? EstimatedPreparationTime);
public sealed record CancelOrderBody(string? Reason);

public static class Orders
{
    public const string Base = "/pickup-merchant/api/v1/orders";

    /// <summary>The cancel codes the client's parser knows (OrderApiService.ParseCancelReason).</summary>
    public static readonly string[] CancelReasons = ["SOLD_OUT", "STORE_ISSUE", "TOO_BUSY", "REQUEST_NOT_APPLICABLE",
        "CUSTOMER_CONTACT", "CUSTOMER_REQUEST", "ACCEPTANCE_TIMEOUT", "WRONG_MENU_OR_STORE_INFO", "ETC", "CS_ADMIN"];

    public static void Map(WebApplication app, StubState state)
    {
        var book = OrderBook.For(state);
        var api = app.MapGroup(Base);

        // Every merchant route needs the business user's token and an Account-Id header naming one of their stores.
        IResult Scoped(HttpRequest req, Func<long, IResult> handle) => state.ForStore(req, handle);

        // A status change on one order of that store: 404 unknown, 409 not allowed, else {"data":order}.
        IResult Change(long accountId, string id, Func<StubOrder, string?> check, Func<StubOrder, StubOrder> change)
        {
            var (order, conflict) = book.Update(accountId, id, check, change);
            return order != null ? Results.Json(new { data = order })
                : conflict != null ? StubState.Error(409, 40900, conflict)
                : NotFound(id);
        }

        api.MapGet("/count", (HttpRequest req) => Scoped(req, accountId =>
        {
            var orders = book.List(accountId);
            int fresh = orders.Count(o => o.Status == S.PaymentCompleted);
            int inProgress = orders.Count(o => o.Status is S.Accepted or S.PreparationCompleted);
            int Today(string status) => orders.Count(o => o.Status == status && OrderBook.IsToday(o.OrderedAt));
            return Results.Json(new { data = new { @new = fresh, inProgress, total = fresh + inProgress,
                canceledToday = Today(S.Canceled), pickupCompletedToday = Today(S.PickupCompleted) } });
        }));

        api.MapGet("/ongoing", (HttpRequest req) => Scoped(req, accountId =>
            Results.Json(new { data = new { items = book.List(accountId).Where(o => !o.IsFinished).OrderBy(o => o.OrderedAt) } })));

        // from/to: UTC ISO bounds (inclusive) on orderedAt; sortType DESC (default) or ASC.
        api.MapGet("/finished", (HttpRequest req) => Scoped(req, accountId =>
        {
            var q = req.Query;
            if (!TryParseTime(q["from"], out var from) || !TryParseTime(q["to"], out var to))
                return StubState.Error(400, 40000, "from and to (ISO date-times) required");
            var sort = q["sortType"].ToString() is "" ? "DESC" : q["sortType"].ToString();
            if (sort is not ("DESC" or "ASC"))
                return StubState.Error(400, 40000, "sortType must be DESC or ASC");
            var items = book.List(accountId).Where(o => o.IsFinished && o.OrderedAt >= from && o.OrderedAt <= to);
            return Results.Json(new { data = new { items = sort == "ASC" ? items.OrderBy(o => o.OrderedAt) : items.OrderByDescending(o => o.OrderedAt) } });
        }));

        api.MapGet("/{id}", (HttpRequest req, string id) => Scoped(req, accountId =>
            book.Get(accountId, id) is { } order ? Results.Json(new { data = order }) : NotFound(id)));

        // Body {"estimatedPreparationTime":"<ISO with offset>"}: the expected pickup time, stored as sent.
        api.MapPost("/{id}/accept", async (HttpRequest req, string id) =>
        {
            var body = await Body<AcceptOrderBody>(req);
            return Scoped(req, accountId => !TryParseTime(body?.EstimatedPreparationTime, out _)
                ? StubState.Error(400, 40000, "estimatedPreparationTime (ISO date-time) required")
                : Change(accountId, id, OrderBook.From("accept", S.PaymentCompleted), o => o with
                {
                    Status = S.Accepted, AcceptedAt = OrderBook.UtcNow(), EstimatedPreparationTime = body!.EstimatedPreparationTime,
                }));
        });

        api.MapPost("/{id}/complete-preparation", (HttpRequest req, string id) => Scoped(req, accountId =>
            Change(accountId, id, OrderBook.From("complete-preparation", S.Accepted), o => o with { Status = S.PreparationCompleted })));

        api.MapPost("/{id}/complete-pickup", (HttpRequest req, string id) => Scoped(req, accountId =>
            Change(accountId, id, OrderBook.From("complete-pickup", S.Accepted, S.PreparationCompleted), o => o with { Status = S.PickupCompleted })));

        // The store may cancel any unfinished order: the client's action bar (and its cancel dialog) shows for all three.
        api.MapPost("/{id}/cancel", async (HttpRequest req, string id) =>
        {
            var reason = (await Body<CancelOrderBody>(req))?.Reason;
            return Scoped(req, accountId => !CancelReasons.Contains(reason)
                ? StubState.Error(400, 40000, "reason must be one of " + string.Join(", ", CancelReasons))
                : Change(accountId, id, OrderBook.From("cancel", S.Ongoing), o => o with { Status = S.Canceled, CancelReason = reason }));
        });

        api.MapPost("/{id}/re-notify-preparation-complete", (HttpRequest req, string id) => Scoped(req, accountId =>
            Change(accountId, id,
                o => OrderBook.From("re-notify-preparation-complete", S.PreparationCompleted)(o)
                    ?? (o.ReNotification.CurrentCount < o.ReNotification.MaxCount ? null
                        : $"re-notification limit reached ({o.ReNotification.MaxCount})"),
                o => o with { ReNotification = o.ReNotification with { CurrentCount = o.ReNotification.CurrentCount + 1 } })));

        // The number expires with the order: a finished order answers 404, which the client reads as "hide the button".
        api.MapGet("/{id}/customer-phone-number", (HttpRequest req, string id) => Scoped(req, accountId =>
            book.Get(accountId, id) switch
            {
                null => NotFound(id),
                { IsFinished: true } => StubState.Error(404, 40401, "customer phone number expired"),
                var o => Results.Json(new { data = new { phoneNumber = o.PhoneNumber, isSafeNumber = o.PhoneNumber.StartsWith("050") } }),
            }));

        // Customer side (no auth). Body: PlaceOrderRequest, e.g. {"accountId":70001,"items":[{"name":"아메리카노",
        // "price":4500,"quantity":2,"options":[{"name":"샷 추가","price":500}]}],"memo":"…","nickname":"…"}.
        app.MapPost("/stub/orders", async (HttpRequest req) =>
        {
            var request = await Body<PlaceOrderRequest>(req);
            if (request == null)
                return StubState.Error(400, 40000, "order JSON body required");
            if (state.BusinessAccounts.All(a => a.Id != request.AccountId))
                return StubState.Error(400, 40000, "unknown accountId " + request.AccountId);
            var (order, error) = book.Place(request);
            return order != null ? Results.Json(new { data = order }) : StubState.Error(400, 40000, error!);
        });

        // The customer or the system cancels (default reason ACCEPTANCE_TIMEOUT) any unfinished order.
        app.MapPost("/stub/orders/{id}/cancel", async (HttpRequest req, string id) =>
        {
            var reason = (await Body<CancelOrderBody>(req))?.Reason ?? "ACCEPTANCE_TIMEOUT";
            var (order, conflict) = book.Update(null, id, OrderBook.From("cancel", S.Ongoing),
                o => o with { Status = S.Canceled, CancelReason = reason });
            return order != null ? Results.Json(new { data = order })
                : conflict != null ? StubState.Error(409, 40900, conflict) : NotFound(id);
        });

        // Asks the store's POS (through the socket) to print the order.
        app.MapPost("/stub/orders/{id}/print", (string id) =>
            book.Print(null, id) is { } order ? Results.Json(new { data = order }) : NotFound(id));
    }

    private static IResult NotFound(string id) => StubState.Error(404, 40400, "order not found: " + id);

    /// <summary>The JSON body whatever its content type; null when absent or not that shape.</summary>
    private static async Task<T?> Body<T>(HttpRequest req) where T : class
    {
        try { return await JsonSerializer.DeserializeAsync<T>(req.Body, StubState.Json); }
        catch (JsonException) { return null; }
    }

    private static bool TryParseTime(string? s, out DateTime utc)
    {
        var ok = DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t);
        utc = t.UtcDateTime;
        return ok && !string.IsNullOrEmpty(s);
    }
}
