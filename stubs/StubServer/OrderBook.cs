// Stand-in for the pickup-merchant order store: every account's orders in memory, seeded from the "orders"
// section of seed.json. Not the real service.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace StubServer;

public static class StubOrderStatus
{
    public const string PaymentCompleted = "PAYMENT_COMPLETED", Accepted = "ACCEPTED",
        PreparationCompleted = "PREPARATION_COMPLETED", PickupCompleted = "PICKUP_COMPLETED", Canceled = "CANCELED";

    public static readonly string[] Ongoing = [PaymentCompleted, Accepted, PreparationCompleted];
    public static readonly string[] All = [.. Ongoing, PickupCompleted, Canceled];
}

/// <summary>An order in the JSON shape the client's parser reads (OrderApiService.ParseOrder); money in whole won.
/// Immutable: a change replaces the order in the book.</summary>
public sealed record StubOrder(
    string Id, string OrderNumber, string Title, string Status,
    int TotalPrice, int FinalPrice, int MenuDiscountedPrice, string? CustomerMemo,
    DateTime OrderedAt, DateTime? AcceptedAt, string? EstimatedPreparationTime,
    int SuggestedPreparationMinutes, bool SuggestedPreparationBasedOnStoreHistory, string? CancelReason,
    StubReNotification ReNotification, StubCustomer Customer, StubPayment PaymentDetail, StubOrderItem[] OrderItems)
{
    /// <summary>The store (business account) the order was placed at. Not sent.</summary>
    [JsonIgnore] public long AccountId { get; init; }
    /// <summary>What customer-phone-number answers until the order is finished. Not sent.</summary>
    [JsonIgnore] public string PhoneNumber { get; init; } = "";
    [JsonIgnore] public bool IsFinished => Status is StubOrderStatus.PickupCompleted or StubOrderStatus.Canceled;
}

public sealed record StubReNotification(int CurrentCount, int MaxCount);
public sealed record StubCustomer(string Nickname, string? ProfileImageUrl, DateTime? FollowedAt, int StoreOrderCount);
public sealed record StubPayment(int PayAmount, StubDiscount[] Discounts);
public sealed record StubDiscount(string Name, int DiscountAmount, string CreatedBy);
public sealed record StubOrderItem(int Quantity, int TotalPrice, int DiscountedTotalPrice, StubMenu Menu);
public sealed record StubMenu(long Id, string Name, int Price, int TotalPrice, StubOption[] Options);
public sealed record StubOption(string Name, StubOptionItem[] OptionItems);
public sealed record StubOptionItem(string Name, int Price, int TotalPrice);

/// <summary>A customer's order as POST /stub/orders and the seed give it. Only accountId and items are needed; the
/// rest (status, orderedMinutesAgo/orderedDaysAgo, prepMinutes, cancelReason, reNotifyCount) let it start in any state.</summary>
public sealed record PlaceOrderRequest(
    long AccountId, PlaceOrderItem[]? Items, string? Title = null, string? Memo = null, string? Nickname = null,
    string? PhoneNumber = null, PlaceOrderDiscount[]? Discounts = null, bool Followed = false, int StoreOrderCount = 0,
    int SuggestedPreparationMinutes = 15, bool SuggestedPreparationBasedOnStoreHistory = false,
    string Status = StubOrderStatus.PaymentCompleted, int OrderedMinutesAgo = 0, int OrderedDaysAgo = 0,
    int? PrepMinutes = null, string? CancelReason = null, int ReNotifyCount = 0);
/// <summary>One menu line; each option becomes an option item in the group it names (default "옵션").</summary>
public sealed record PlaceOrderItem(string Name, int Price, int Quantity = 1, PlaceOrderOption[]? Options = null, long? MenuId = null);
public sealed record PlaceOrderOption(string Name, int Price = 0, string? Group = null);
/// <summary>An order-level discount; createdBy STORE, PLATFORM or BRAND.</summary>
public sealed record PlaceOrderDiscount(string Name, int Amount, string CreatedBy = "STORE");

/// <summary>The orders of every account. One per <see cref="StubState"/> (<see cref="For"/>), so the REST routes,
/// the customer-side routes and the socket share it.</summary>
public sealed class OrderBook
{
    public const int MaxReNotifications = 2;
    private static readonly ConditionalWeakTable<StubState, OrderBook> Books = new();

    private readonly Lock _lock = new();
    private readonly List<StubOrder> _orders = [];
    private readonly Dictionary<string, long> _menuIds = [];
    private int _seq;

    /// <summary>Raised outside the lock with the socket event type and the order as it now is: "newOrder" when an
    /// order is placed, "orderStatusChange" on every status change, "print" from <see cref="Print"/>.</summary>
    public event Action<string, StubOrder>? Changed;

    public static OrderBook For(StubState state) =>
        Books.GetValue(state, s => new OrderBook(s.Section<PlaceOrderRequest[]>("orders") ?? []));

    private OrderBook(PlaceOrderRequest[] seed)
    {
        foreach (var request in seed)
        {
            var (order, error) = Build(request, clampToToday: true);
            _orders.Add(order ?? throw new InvalidDataException("seed.json orders: " + error));
        }
    }

    /// <summary>The orders of one account (or of all when null), oldest placed first.</summary>
    public StubOrder[] List(long? accountId = null)
    {
        lock (_lock) return [.. _orders.Where(o => accountId == null || o.AccountId == accountId)];
    }

    public StubOrder? Get(long? accountId, string id)
    {
        lock (_lock) return _orders.FirstOrDefault(o => o.Id == id && (accountId == null || o.AccountId == accountId));
    }

    /// <summary>Adds a customer's order; (null, why) when the request is unusable. Raises "newOrder" for a
    /// PAYMENT_COMPLETED order and "orderStatusChange" for one placed in a later state.</summary>
    public (StubOrder? Order, string? Error) Place(PlaceOrderRequest request)
    {
        StubOrder? order;
        string? error;
        lock (_lock)
        {
            (order, error) = Build(request, clampToToday: false);
            if (order != null) _orders.Add(order);
        }
        if (order != null)
            Changed?.Invoke(order.Status == StubOrderStatus.PaymentCompleted ? "newOrder" : "orderStatusChange", order);
        return (order, error);
    }

    /// <summary>Replaces one order (of that account; any account when null) with <paramref name="change"/> of it when
    /// <paramref name="check"/> allows (returns null; else the conflict message). Returns the new order, or null with
    /// the conflict (both null: no such order). Raises "orderStatusChange" when the status changed.</summary>
    public (StubOrder? Order, string? Conflict) Update(long? accountId, string id,
        Func<StubOrder, string?> check, Func<StubOrder, StubOrder> change)
    {
        StubOrder before, after;
        lock (_lock)
        {
            var i = _orders.FindIndex(o => o.Id == id && (accountId == null || o.AccountId == accountId));
            if (i < 0) return (null, null);
            before = _orders[i];
            if (check(before) is { } conflict) return (null, conflict);
            _orders[i] = after = change(before);
        }
        if (after.Status != before.Status) Changed?.Invoke("orderStatusChange", after);
        return (after, null);
    }

    /// <summary>Asks the store's POS to print the order (raises "print"); null when there is no such order.</summary>
    public StubOrder? Print(long? accountId, string id)
    {
        var order = Get(accountId, id);
        if (order != null) Changed?.Invoke("print", order);
        return order;
    }

    /// <summary>A check for <see cref="Update"/>: the order's status must be one of <paramref name="from"/>.</summary>
    public static Func<StubOrder, string?> From(string action, params string[] from) => o =>
        from.Contains(o.Status) ? null : $"{action} is not allowed for an order in status {o.Status}";

    /// <summary>The current UTC time in whole seconds, as every stored time is.</summary>
    public static DateTime UtcNow()
    {
        var now = DateTime.UtcNow;
        return new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    }

    /// <summary>Whether a UTC time falls on the server's local today.</summary>
    public static bool IsToday(DateTime utc) => utc.ToLocalTime().Date == DateTime.Today;

    /// <summary>An ISO time with the local offset, as the client sends estimatedPreparationTime.</summary>
    public static string LocalIso(DateTime utc) =>
        new DateTimeOffset(utc).ToLocalTime().ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

    private (StubOrder?, string?) Build(PlaceOrderRequest r, bool clampToToday)
    {
        if (r.AccountId <= 0)
            return (null, "accountId is required");
        if (r.Items is not { Length: > 0 } || r.Items.Any(i => string.IsNullOrWhiteSpace(i.Name) || i.Quantity < 1 || i.Price < 0))
            return (null, "items must hold at least one item with a name, a price ≥ 0 and a quantity ≥ 1");
        if (!StubOrderStatus.All.Contains(r.Status))
            return (null, "unknown status " + r.Status);

        var seq = ++_seq;
        var now = UtcNow();
        var orderedAt = now.AddMinutes(-r.OrderedMinutesAgo);
        // Seeded orders stay on today's date even just after midnight, so "today" counts hold.
        var midnight = DateTime.Today.ToUniversalTime();
        if (clampToToday && orderedAt < midnight) orderedAt = midnight;
        orderedAt = orderedAt.AddDays(-r.OrderedDaysAgo);

        var items = r.Items.Select(BuildItem).ToArray();
        var discounts = (r.Discounts ?? []).Select(d => new StubDiscount(d.Name, d.Amount, d.CreatedBy)).ToArray();
        int total = items.Sum(i => i.TotalPrice), menuDiscounted = items.Sum(i => i.DiscountedTotalPrice);
        var final = Math.Max(0, menuDiscounted - discounts.Sum(d => d.DiscountAmount));

        var accepted = r.Status is StubOrderStatus.Accepted or StubOrderStatus.PreparationCompleted or StubOrderStatus.PickupCompleted;
        DateTime? acceptedAt = accepted ? Min(orderedAt.AddMinutes(1), now) : null;
        var prep = r.PrepMinutes ?? r.SuggestedPreparationMinutes;
        var title = r.Title ?? (items.Length > 1 ? $"{items[0].Menu.Name} 외 {items.Length - 1}건" : items[0].Menu.Name);

        return (new StubOrder(
            Id: (300000 + seq).ToString(CultureInfo.InvariantCulture), OrderNumber: $"A-{seq:0000}", Title: title,
            Status: r.Status, TotalPrice: total, FinalPrice: final, MenuDiscountedPrice: menuDiscounted,
            CustomerMemo: r.Memo, OrderedAt: orderedAt, AcceptedAt: acceptedAt,
            EstimatedPreparationTime: acceptedAt is { } at ? LocalIso(at.AddMinutes(prep)) : null,
            SuggestedPreparationMinutes: r.SuggestedPreparationMinutes,
            SuggestedPreparationBasedOnStoreHistory: r.SuggestedPreparationBasedOnStoreHistory,
            CancelReason: r.Status == StubOrderStatus.Canceled ? r.CancelReason ?? "STORE_ISSUE" : null,
            ReNotification: new StubReNotification(Math.Clamp(r.ReNotifyCount, 0, MaxReNotifications), MaxReNotifications),
            Customer: new StubCustomer(r.Nickname ?? "당근손님", null, r.Followed ? orderedAt.AddDays(-30) : null, r.StoreOrderCount),
            PaymentDetail: new StubPayment(final, discounts),
            OrderItems: items)
        {
            AccountId = r.AccountId,
            PhoneNumber = r.PhoneNumber ?? $"050-1234-{5677 + seq:0000}",
        }, null);
    }

    /// <summary>Unit price = menu price + options; line total = unit × quantity; an option item's total = its
    /// price × quantity. No menu discount, so discountedTotalPrice = totalPrice.</summary>
    private StubOrderItem BuildItem(PlaceOrderItem i)
    {
        var options = i.Options ?? [];
        var groups = options.GroupBy(o => o.Group ?? "옵션")
            .Select(g => new StubOption(g.Key, [.. g.Select(o => new StubOptionItem(o.Name, o.Price, o.Price * i.Quantity))]))
            .ToArray();
        var menuId = i.MenuId ?? (_menuIds.TryGetValue(i.Name, out var id) ? id : _menuIds[i.Name] = 101 + _menuIds.Count);
        var unit = i.Price + options.Sum(o => o.Price);
        return new StubOrderItem(i.Quantity, unit * i.Quantity, unit * i.Quantity, new StubMenu(menuId, i.Name, i.Price, unit, groups));
    }

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}
