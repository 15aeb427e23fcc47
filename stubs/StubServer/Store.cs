// Stand-in for the pickup-merchant store routes (operation info, manual closure, order-reception resume, auto-accept), plus the switches that put a store in any operation state (/stub/stores). Not the real service.
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace StubServer;

public sealed record StubStoreHours(string StartTime, string EndTime);
public sealed record StubStoreSchedule(bool Open24Hours, StubStoreHours? BusinessHours, StubStoreHours? BreakHours);

/// <summary>A store's operation info in the JSON shape the client reads (StoreApiService.ParseOperationInfo).
/// Immutable: a change replaces it in the book.</summary>
public sealed record StubOperationInfo(
    string Status, string OperationStatus, string MenuBoardType, int? KycRemainingDays,
    string? ManualClosureReasonLabel, string? ManualClosureRelease, StubStoreSchedule? OperationSchedule,
    string[] InactiveReasons, string[] RejectReasons)
{
    public static readonly StubOperationInfo Default =
        new("ACTIVE", "CLOSED", "STORE", null, null, null, null, [], []);
}

public static class Store
{
    public const string Base = "/pickup-merchant/api/v1/stores";
    public const string OperationStatusChange = "operationStatusChange";

    /// <summary>What an owner's own pause sets; the client reads any release code but NOT_ALLOWED and
    /// REQUIRES_POS_ONLINE as "the owner may lift it" (OwnerRelease.Direct).</summary>
    public const string OwnerPauseLabel = "사장님이 임시 영업 중지했어요", DirectRelease = "DIRECT";

    private sealed record ManualClosureBody(bool? Closed);
    private sealed record ResumeBody(string? RequestedBy);
    private sealed record AutoAcceptBody(bool? AutoAccept);

    public static void Map(WebApplication app, StubState state)
    {
        var book = StoreBook.For(state);
        var api = app.MapGroup(Base);

        // Like the orders routes: the business user's token and an Account-Id header naming one of their stores.
        IResult Scoped(HttpRequest req, Func<long, IResult> handle) => state.ForStore(req, handle);

        // A transition: 409 when refused, else {"data":operationInfo}; a real change is pushed on the socket.
        IResult Change(long accountId, Func<StubOperationInfo, (StubOperationInfo? Next, string? Conflict)> transition)
        {
            var (info, changed, conflict) = book.Update(accountId, transition);
            if (conflict != null)
                return StubState.Error(409, 40900, conflict);
            if (changed)
                OrderSocket.Broadcast(state, accountId, OperationStatusChange, info);
            return Results.Json(new { data = info });
        }

        api.MapGet("/operation-info", (HttpRequest req) => Scoped(req, accountId =>
            Results.Json(new { data = book.Get(accountId).Info })));

        // Body {"closed":true|false}. true pauses an OPEN store (release DIRECT); false lifts an owner-liftable
        // pause. Asking for the state the store is already in changes nothing and answers 200.
        api.MapPut("/manual-closure", async (HttpRequest req) =>
        {
            var body = await Body<ManualClosureBody>(req);
            return Scoped(req, accountId => body?.Closed is not { } closed
                ? StubState.Error(400, 40000, "body {\"closed\":true|false} required")
                : Change(accountId, closed ? Pause : Release));
        });

        // Body {"requestedBy":"POS"}. Lifts only a REQUIRES_POS_ONLINE pause ({"resumed":true}, now OPEN);
        // anything else answers {"resumed":false} and changes nothing (the client then only logs).
        api.MapPost("/order-reception/resume", async (HttpRequest req) =>
        {
            var body = await Body<ResumeBody>(req);
            return Scoped(req, accountId =>
            {
                if (body?.RequestedBy != "POS")
                    return StubState.Error(400, 40000, "body {\"requestedBy\":\"POS\"} required");
                var (info, changed, _) = book.Update(accountId, i => (Resumable(i) ? Opened(i) : null, null));
                if (changed)
                    OrderSocket.Broadcast(state, accountId, OperationStatusChange, info);
                return Results.Json(new { data = new { resumed = changed } });
            });
        });

        api.MapGet("/auto-accept-orders", (HttpRequest req) => Scoped(req, accountId =>
            Results.Json(new { data = new { autoAccept = book.Get(accountId).AutoAccept } })));

        // Body {"autoAccept":true|false}. Not an operation status, so nothing is pushed on the socket.
        api.MapPut("/auto-accept-orders", async (HttpRequest req) =>
        {
            var body = await Body<AutoAcceptBody>(req);
            return Scoped(req, accountId =>
            {
                if (body?.AutoAccept is not { } autoAccept)
                    return StubState.Error(400, 40000, "body {\"autoAccept\":true|false} required");
                book.SetAutoAccept(accountId, autoAccept);
                return Results.Json(new { data = new { autoAccept } });
            });
        });

        // Switch (no auth): the store's operation info and auto-accept as they now are.
        app.MapGet("/stub/stores/{accountId:long}/operation", (long accountId) =>
            !book.Knows(accountId) ? UnknownStore(accountId) : Results.Json(SwitchAnswer(book.Get(accountId), null)));

        // Switch (no auth): overwrites any of the operation-info fields (status, operationStatus, menuBoardType,
        // kycRemainingDays, manualClosureReasonLabel, manualClosureRelease, operationSchedule, inactiveReasons,
        // rejectReasons) and autoAccept; "reset":true first restores the seed. Always pushes operationStatusChange
        // to the store's open sockets, even for {} (a plain "reload now").
        app.MapPost("/stub/stores/{accountId:long}/operation", async (HttpRequest req, long accountId) =>
        {
            if (!book.Knows(accountId))
                return UnknownStore(accountId);
            JsonElement patch;
            try { patch = (await JsonDocument.ParseAsync(req.Body)).RootElement.Clone(); }
            catch (JsonException) { patch = default; }
            if (patch.ValueKind != JsonValueKind.Object)
                return StubState.Error(400, 40000, "JSON object body required, e.g. {\"operationStatus\":\"CLOSED\"}");
            var reset = false;
            if (patch.TryGetProperty("reset", out var r))
            {
                if (r.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return StubState.Error(400, 40000, "reset must be true or false");
                reset = r.ValueKind == JsonValueKind.True;
            }
            var (entry, error) = book.Patch(accountId, patch, reset);
            if (error != null)
                return StubState.Error(400, 40000, error);
            var sent = OrderSocket.Broadcast(state, accountId, OperationStatusChange, entry.Info);
            return Results.Json(SwitchAnswer(entry, sent));
        });
    }

    private static object SwitchAnswer(StoreBook.Entry entry, int? sentTo) =>
        sentTo is { } n
            ? new { data = entry.Info, autoAccept = entry.AutoAccept, sentTo = n }
            : new { data = entry.Info, autoAccept = entry.AutoAccept };

    private static IResult UnknownStore(long accountId) =>
        StubState.Error(404, 40400, "unknown business account " + accountId);

    /// <summary>closed:true — only an ACTIVE, OPEN store can be paused (the client offers it only then).</summary>
    private static (StubOperationInfo?, string?) Pause(StubOperationInfo i) =>
        i.Status != "ACTIVE" ? (null, $"store status is {i.Status}, not ACTIVE")
        : i.OperationStatus == "MANUALLY_CLOSED" ? (null, null)
        : i.OperationStatus != "OPEN" ? (null, $"operation status is {i.OperationStatus}: only an OPEN store can be paused")
        : (i with { OperationStatus = "MANUALLY_CLOSED", ManualClosureReasonLabel = OwnerPauseLabel, ManualClosureRelease = DirectRelease }, null);

    /// <summary>closed:false — lifts a pause whose release kind the client reads as Direct (anything but NOT_ALLOWED,
    /// which shows no button, and REQUIRES_POS_ONLINE, whose button calls order-reception/resume instead).</summary>
    private static (StubOperationInfo?, string?) Release(StubOperationInfo i) =>
        i.Status != "ACTIVE" ? (null, $"store status is {i.Status}, not ACTIVE")
        : i.OperationStatus == "OPEN" ? (null, null)
        : i.OperationStatus != "MANUALLY_CLOSED" ? (null, $"operation status is {i.OperationStatus}, not MANUALLY_CLOSED")
        : i.ManualClosureRelease == "NOT_ALLOWED" ? (null, "this closure can't be lifted by the store (manualClosureRelease NOT_ALLOWED)")
        : i.ManualClosureRelease == "REQUIRES_POS_ONLINE" ? (null, "this closure is lifted through order-reception/resume (manualClosureRelease REQUIRES_POS_ONLINE)")
        : (Opened(i), null);

    private static bool Resumable(StubOperationInfo i) =>
        i is { Status: "ACTIVE", OperationStatus: "MANUALLY_CLOSED", ManualClosureRelease: "REQUIRES_POS_ONLINE" };

    private static StubOperationInfo Opened(StubOperationInfo i) =>
        i with { OperationStatus = "OPEN", ManualClosureReasonLabel = null, ManualClosureRelease = null };

    /// <summary>The JSON body whatever its content type; null when absent or not that shape.</summary>
    private static async Task<T?> Body<T>(HttpRequest req) where T : class
    {
        try { return await JsonSerializer.DeserializeAsync<T>(req.Body, StubState.Json); }
        catch (JsonException) { return null; }
    }
}

/// <summary>Every business account's operation info and auto-accept flag, seeded from the "storeOperations" section of
/// seed.json (entries: accountId, autoAccept and any operation-info fields). An account without an entry starts as
/// <see cref="StubOperationInfo.Default"/> (ACTIVE, CLOSED, no hours). One per <see cref="StubState"/>.</summary>
public sealed class StoreBook
{
    public sealed record Entry(StubOperationInfo Info, bool AutoAccept);

    private static readonly ConditionalWeakTable<StubState, StoreBook> Books = new();
    private static readonly HashSet<string> SeedOnly = ["accountId"], SwitchOnly = ["reset"];

    private readonly Lock _lock = new();
    private readonly Dictionary<long, Entry> _seed = [];
    private readonly Dictionary<long, Entry> _stores;

    public static StoreBook For(StubState state) => Books.GetValue(state, s => new StoreBook(s));

    private StoreBook(StubState state)
    {
        foreach (var account in state.BusinessAccounts)
            _seed[account.Id] = new Entry(StubOperationInfo.Default, false);
        foreach (var el in state.Section<JsonElement[]>("storeOperations") ?? [])
        {
            if (!el.TryGetProperty("accountId", out var idEl) || !idEl.TryGetInt64(out var id))
                throw new InvalidDataException("seed.json storeOperations: each entry needs a whole accountId");
            var (entry, error) = Apply(_seed.GetValueOrDefault(id) ?? new Entry(StubOperationInfo.Default, false), el, SeedOnly);
            _seed[id] = error == null ? entry : throw new InvalidDataException($"seed.json storeOperations {id}: {error}");
        }
        _stores = new Dictionary<long, Entry>(_seed);
    }

    public bool Knows(long accountId)
    {
        lock (_lock) return _stores.ContainsKey(accountId);
    }

    public Entry Get(long accountId)
    {
        lock (_lock) return _stores.GetValueOrDefault(accountId) ?? new Entry(StubOperationInfo.Default, false);
    }

    /// <summary>Runs a transition: (next, null) stores next, (null, null) leaves the store as it is, (_, conflict)
    /// refuses. Returns the info as it now is and whether it changed.</summary>
    public (StubOperationInfo Info, bool Changed, string? Conflict) Update(long accountId,
        Func<StubOperationInfo, (StubOperationInfo? Next, string? Conflict)> transition)
    {
        lock (_lock)
        {
            var entry = _stores.GetValueOrDefault(accountId) ?? new Entry(StubOperationInfo.Default, false);
            var (next, conflict) = transition(entry.Info);
            if (conflict != null || next == null)
                return (entry.Info, false, conflict);
            _stores[accountId] = entry with { Info = next };
            return (next, true, null);
        }
    }

    public void SetAutoAccept(long accountId, bool autoAccept)
    {
        lock (_lock)
            _stores[accountId] = (_stores.GetValueOrDefault(accountId) ?? new Entry(StubOperationInfo.Default, false))
                with { AutoAccept = autoAccept };
    }

    /// <summary>The switch: applies the patch (after restoring the seed when reset), all or nothing.</summary>
    public (Entry Entry, string? Error) Patch(long accountId, JsonElement patch, bool reset)
    {
        lock (_lock)
        {
            var from = reset ? _seed[accountId] : _stores[accountId];
            var (entry, error) = Apply(from, patch, SwitchOnly);
            if (error == null)
                _stores[accountId] = entry;
            return (error == null ? entry : from, error);
        }
    }

    /// <summary>Overwrites each field the object names; an unknown field or a wrong type is an error.</summary>
    private static (Entry Entry, string? Error) Apply(Entry entry, JsonElement patch, HashSet<string> skip)
    {
        var info = entry.Info;
        var autoAccept = entry.AutoAccept;
        foreach (var p in patch.EnumerateObject())
        {
            var v = p.Value;
            string? error = null;
            switch (p.Name)
            {
                case var name when skip.Contains(name):
                    break;
                case "status":
                    if (v.ValueKind == JsonValueKind.String) info = info with { Status = v.GetString()! };
                    else error = "must be a string (CREATED, ACTIVE, UNDER_INSPECTION, REJECTED, INACTIVE)";
                    break;
                case "operationStatus":
                    if (v.ValueKind == JsonValueKind.String) info = info with { OperationStatus = v.GetString()! };
                    else error = "must be a string (OPEN, CLOSED, MANUALLY_CLOSED)";
                    break;
                case "menuBoardType":
                    if (v.ValueKind == JsonValueKind.String) info = info with { MenuBoardType = v.GetString()! };
                    else error = "must be a string (BRAND or another)";
                    break;
                case "kycRemainingDays":
                    if (v.ValueKind == JsonValueKind.Null) info = info with { KycRemainingDays = null };
                    else if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var days)) info = info with { KycRemainingDays = days };
                    else error = "must be a whole number or null";
                    break;
                case "manualClosureReasonLabel":
                    if (v.ValueKind is JsonValueKind.String or JsonValueKind.Null) info = info with { ManualClosureReasonLabel = v.GetString() };
                    else error = "must be a string or null";
                    break;
                case "manualClosureRelease":
                    if (v.ValueKind is JsonValueKind.String or JsonValueKind.Null) info = info with { ManualClosureRelease = v.GetString() };
                    else error = "must be a string (NOT_ALLOWED, REQUIRES_POS_ONLINE, DIRECT) or null";
                    break;
                case "inactiveReasons":
                    if (Strings(v) is { } inactive) info = info with { InactiveReasons = inactive };
                    else error = "must be an array of strings (KYC_REQUIRED, NO_ACTIVE_MENU, PRICE_MISMATCH, POS_LONG_ABSENCE, ETC_BY_ADMIN)";
                    break;
                case "rejectReasons":
                    if (Strings(v) is { } rejected) info = info with { RejectReasons = rejected };
                    else error = "must be an array of strings";
                    break;
                case "operationSchedule":
                    if (v.ValueKind == JsonValueKind.Null) info = info with { OperationSchedule = null };
                    else if (Schedule(v) is { } schedule) info = info with { OperationSchedule = schedule };
                    else error = "must be null or {\"open24Hours\":bool,\"businessHours\":{\"startTime\":\"09:00\",\"endTime\":\"22:00\"}|null,\"breakHours\":{…}|null}";
                    break;
                case "autoAccept":
                    if (v.ValueKind is JsonValueKind.True or JsonValueKind.False) autoAccept = v.GetBoolean();
                    else error = "must be true or false";
                    break;
                default:
                    error = "unknown field";
                    break;
            }
            if (error != null)
                return (entry, $"{p.Name}: {error}");
        }
        return (new Entry(info, autoAccept), null);
    }

    private static string[]? Strings(JsonElement v) =>
        v.ValueKind == JsonValueKind.Array && v.EnumerateArray().All(e => e.ValueKind == JsonValueKind.String)
            ? [.. v.EnumerateArray().Select(e => e.GetString()!)]
            : null;

    private static StubStoreSchedule? Schedule(JsonElement v)
    {
        if (v.ValueKind != JsonValueKind.Object)
            return null;
        var open24 = v.TryGetProperty("open24Hours", out var o) ? o.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => (bool?)null,
        } : false;
        if (open24 == null || !Hours(v, "businessHours", out var business) || !Hours(v, "breakHours", out var rest)
            || v.EnumerateObject().Any(p => p.Name is not ("open24Hours" or "businessHours" or "breakHours")))
            return null;
        return new StubStoreSchedule(open24.Value, business, rest);
    }

    /// <summary>Absent or null gives null; otherwise both times must be strings.</summary>
    private static bool Hours(JsonElement schedule, string name, out StubStoreHours? hours)
    {
        hours = null;
        if (!schedule.TryGetProperty(name, out var h) || h.ValueKind == JsonValueKind.Null)
            return true;
        if (h.ValueKind != JsonValueKind.Object
            || !h.TryGetProperty("startTime", out var s) || s.ValueKind != JsonValueKind.String
            || !h.TryGetProperty("endTime", out var e) || e.ValueKind != JsonValueKind.String)
            return false;
        hours = new StubStoreHours(s.GetString()!, e.GetString()!);
        return true;
    }
}
