// Stand-in for the pickup-merchant store discount API (discount, support preview, performance, brand promotion, onboarding discount step). Not the real service.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Serialization;

namespace StubServer;

/// <summary>The body of POST/PUT discounts, and a seeded discount: RATE (value a fraction, 0.15 = 15%) or AMOUNT
/// (whole won); minimumOrderAmount null or 0 = no minimum.</summary>
public sealed record DiscountBody(string? DiscountMethod, double? DiscountValue, long? MinimumOrderAmount);

/// <summary>The support preview rule, from the "storeDiscounts.supportRule" seed section. See
/// <see cref="Discounts.Preview"/> for how it is applied.</summary>
public sealed record SupportRule(double PlatformShare, long MaxSupportAmount, long RateReferenceOrderAmount,
    long NudgeBelowAmount, double NudgeBelowRate);

/// <summary>A past or running brand (head office) promotion the store took part in, and the store's numbers for it.
/// Active/Ongoing/Participating are where the POST /stub/stores/{accountId}/brand-promotion switch starts.</summary>
public sealed record SeedBrandPromotion(string DiscountName, string DiscountMethod, double DiscountValue,
    long? MinimumOrderAmount, int DuringOrderCount, int DuringCustomerCount, long DuringRevenue, int PromotionOrderCount,
    int AfterOrderCount, long AfterRevenue, bool Active = false, bool Ongoing = false, bool Participating = true);

/// <summary>One store of the "storeDiscounts.stores" seed section. SupportBudget is the platform's support money
/// left for the store, in won.</summary>
public sealed record SeedDiscountStore(long AccountId, DiscountBody? Discount = null,
    string DiscountRewardStatus = "NOT_REGISTERED", long SupportBudget = 0, SeedBrandPromotion? BrandPromotion = null);

public sealed record SeedStoreDiscounts(SupportRule? SupportRule, SeedDiscountStore[]? Stores);

/// <summary>A store discount as the client's parser reads it (StoreApiService.ParseStoreDiscount).</summary>
public sealed record StubStoreDiscount(string Id, string DiscountMethod, double DiscountValue, bool IsEditable,
    string? NotEditableReason, StubDiscountCondition Condition);
public sealed record StubDiscountCondition(long? MinimumOrderAmount);

/// <summary>GET support-preview's data (StoreApiService.ParseSupportPreview). Values are won for AMOUNT and
/// fractions for RATE; raiseNudge is left out unless the owner's value is below the rule's threshold.</summary>
public sealed record StubSupportPreview(string DiscountMethod, double OwnerDiscountValue, double PlatformSupportValue,
    double TotalCustomerDiscountValue, int RemainingSupportCount, bool MaxAmountCapped, bool IsRate,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] StubRaiseNudge? RaiseNudge);
/// <summary>Whole numbers (the client reads them as longs): won for AMOUNT, whole percent points for RATE.</summary>
public sealed record StubRaiseNudge(long SuggestedDiscountValue, long SuggestedTotalCustomerDiscount);

public sealed record BrandPromotionSwitch(bool? Active, bool? Ongoing, bool? Participating);
public sealed record RewardStatusBody(string? Status);

public static class Discounts
{
    public const string Base = "/pickup-merchant/api/v1";
    public const long AmountMax = 15_000;
    public const double RateMax = 0.5;
    public const string BrandLockReason = "BRAND_PROMOTION_IN_PROGRESS";
    public static readonly string[] RewardStatuses = ["NOT_REGISTERED", "REGISTERED"];

    /// <summary>One store's discount state; lock it to read or change it.</summary>
    private sealed class Store(SeedDiscountStore seed)
    {
        public readonly SeedDiscountStore Seed = seed;
        public StubStoreDiscount? Discount;
        public string RewardStatus = seed.DiscountRewardStatus;
        public bool Active = seed.BrandPromotion?.Active ?? false;
        public bool Ongoing = seed.BrandPromotion?.Ongoing ?? false;
        public bool Participating = seed.BrandPromotion?.Participating ?? false;

        /// <summary>The store takes part in a brand promotion running now: its own discount waits (not editable).</summary>
        public bool Locked => Seed.BrandPromotion != null && Active && Ongoing && Participating;

        public StubStoreDiscount? Current => Discount == null ? null
            : Discount with { IsEditable = !Locked, NotEditableReason = Locked ? BrandLockReason : null };
    }

    public static void Map(WebApplication app, StubState state)
    {
        var section = state.Section<SeedStoreDiscounts>("storeDiscounts");
        var rule = section?.SupportRule ?? new SupportRule(0.5, 2000, 15000, 3000, 0.1);
        int seq = 9000;
        string NextId() => Interlocked.Increment(ref seq).ToString(CultureInfo.InvariantCulture);

        var stores = new ConcurrentDictionary<long, Store>();
        foreach (var s in section?.Stores ?? [])
        {
            var store = stores[s.AccountId] = new Store(s);
            if (s.Discount != null)
            {
                var error = Validate(s.Discount);
                store.Discount = error == null ? Build(NextId(), s.Discount)
                    : throw new InvalidDataException($"seed.json storeDiscounts {s.AccountId}: {error}");
            }
        }
        Store StoreOf(long accountId) => stores.GetOrAdd(accountId, id => new Store(new SeedDiscountStore(id)));

        IResult Scoped(HttpRequest req, Func<Store, IResult> handle) =>
            state.ForStore(req, accountId =>
            {
                var store = StoreOf(accountId);
                lock (store) return handle(store);
            });

        // The store's discount, or {"data":null} when it has none (the client reads a non-object data as "none").
        app.MapGet(Base + "/stores/discounts", (HttpRequest req) => Scoped(req, store =>
            Results.Json(new { data = store.Current })));

        // 409 when the store already has one (update it instead).
        app.MapPost(Base + "/stores/discounts", async (HttpRequest req) =>
        {
            var body = await Menus.Body<DiscountBody>(req);
            return Scoped(req, store =>
            {
                if (Validate(body) is { } error)
                    return StubState.Error(400, 40000, error);
                if (store.Discount != null)
                    return StubState.Error(409, 40900, "the store already has a discount: " + store.Discount.Id);
                store.Discount = Build(NextId(), body!);
                return Results.Json(new { data = store.Current });
            });
        });

        // 404 for another id; 409 while the store takes part in a running brand promotion.
        app.MapPut(Base + "/stores/discounts/{id}", async (HttpRequest req, string id) =>
        {
            var body = await Menus.Body<DiscountBody>(req);
            return Scoped(req, store =>
            {
                if (Validate(body) is { } error)
                    return StubState.Error(400, 40000, error);
                if (store.Discount?.Id != id)
                    return NotFound(id);
                if (store.Locked)
                    return Locked();
                store.Discount = Build(id, body!);
                return Results.Json(new { data = store.Current });
            });
        });

        app.MapDelete(Base + "/stores/discounts/{id}", (HttpRequest req, string id) => Scoped(req, store =>
        {
            if (store.Discount?.Id != id)
                return NotFound(id);
            if (store.Locked)
                return Locked();
            store.Discount = null;
            return Results.Json(new { data = (object?)null });
        }));

        // ?discountMethod=RATE|AMOUNT&discountValue=<invariant number>&minimumOrderAmount=<won, 0 = none>
        app.MapGet(Base + "/stores/discounts/support-preview", (HttpRequest req) => Scoped(req, store =>
        {
            var q = req.Query;
            var minimumText = q["minimumOrderAmount"].ToString();
            long minimum = 0;
            if (!double.TryParse(q["discountValue"], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                return StubState.Error(400, 40000, "discountValue (a number) required");
            if (minimumText != "" && !long.TryParse(minimumText, NumberStyles.Integer, CultureInfo.InvariantCulture, out minimum))
                return StubState.Error(400, 40000, "minimumOrderAmount must be a whole number of won");
            if (Validate(new DiscountBody(q["discountMethod"], value, minimum)) is { } error)
                return StubState.Error(400, 40000, error);
            return Results.Json(new { data = Preview(rule, store.Seed.SupportBudget, q["discountMethod"]!, value, minimum) });
        }));

        // {"brandPromotion":{…}} while the store's brand promotion is switched on, else {"brandPromotion":null}.
        app.MapGet(Base + "/stores/discounts/performance", (HttpRequest req) => Scoped(req, store =>
            Results.Json(new { data = new { brandPromotion = Performance(store) } })));

        app.MapGet(Base + "/stores/brand-promotion-participation", (HttpRequest req) => Scoped(req, store =>
        {
            var promo = store.Active ? store.Seed.BrandPromotion : null;
            return Results.Json(promo == null
                ? new { data = (object)new { isParticipating = false, isBrandPromotionActive = false } }
                : new { data = (object)new
                {
                    isParticipating = store.Participating, isBrandPromotionActive = store.Ongoing,
                    discountMethod = promo.DiscountMethod, discountValue = promo.DiscountValue,
                } });
        }));

        app.MapGet(Base + "/onboarding/onboarding-application", (HttpRequest req) => Scoped(req, store =>
            Results.Json(new { data = new { discountRewardRegistrationStep = new { status = store.RewardStatus } } })));

        // Body {"status":"REGISTERED"|"NOT_REGISTERED"}.
        app.MapPut(Base + "/onboarding/discount-reward/status", async (HttpRequest req) =>
        {
            var status = (await Menus.Body<RewardStatusBody>(req))?.Status;
            return Scoped(req, store =>
            {
                if (!RewardStatuses.Contains(status))
                    return StubState.Error(400, 40000, "status must be one of " + string.Join(", ", RewardStatuses));
                store.RewardStatus = status!;
                return Results.Json(new { data = new { discountRewardRegistrationStep = new { status } } });
            });
        });

        // Stand-in switch: {"active":bool,"ongoing":bool,"participating":bool}, each optional (an absent one keeps its
        // value). active turns the store's seeded brand promotion on (participation + performance); ongoing makes it
        // run now (else it ended and its after-period is over, which the recommendation card needs); participating
        // is the store's opt-in. Active+ongoing+participating locks the store's own discount (isEditable false).
        app.MapPost("/stub/stores/{accountId:long}/brand-promotion", async (HttpRequest req, long accountId) =>
        {
            var body = await Menus.Body<BrandPromotionSwitch>(req);
            if (body == null)
                return StubState.Error(400, 40000, "JSON body {\"active\":true} expected");
            if (state.BusinessAccounts.All(a => a.Id != accountId))
                return StubState.Error(404, 40400, "unknown accountId " + accountId);
            var store = StoreOf(accountId);
            lock (store)
            {
                if (store.Seed.BrandPromotion == null)
                    return StubState.Error(409, 40900, $"no brand promotion seeded for {accountId} (storeDiscounts.stores)");
                store.Active = body.Active ?? store.Active;
                store.Ongoing = body.Ongoing ?? store.Ongoing;
                store.Participating = body.Participating ?? store.Participating;
                return Results.Json(new { data = new { accountId, active = store.Active, ongoing = store.Ongoing,
                    participating = store.Participating } });
            }
        });
    }

    /// <summary>
    /// The support preview rule (numbers from the "storeDiscounts.supportRule" seed section):
    /// <list type="bullet">
    /// <item>AMOUNT (v won): the platform adds platformShare × v, rounded down to 100 won, at most maxSupportAmount
    /// per order (maxAmountCapped when the share was above it). Per-order support = that amount.</item>
    /// <item>RATE (v a fraction): the platform adds platformShare × v, rounded down to a whole percent. Per-order
    /// support = that rate × max(minimumOrderAmount, rateReferenceOrderAmount), at most maxSupportAmount
    /// (maxAmountCapped when it was above it). The values stay fractions; isRate true.</item>
    /// <item>remainingSupportCount = the store's supportBudget (won) ÷ per-order support, rounded down. When that
    /// is 0 (budget spent, or no support), the platform adds nothing: platformSupportValue 0, not capped.</item>
    /// <item>totalCustomerDiscountValue = owner + platform.</item>
    /// <item>raiseNudge when v is below nudgeBelowAmount (AMOUNT) or nudgeBelowRate (RATE): suggestedDiscountValue =
    /// that threshold and suggestedTotalCustomerDiscount = its total by this same rule, as whole numbers (won, or
    /// percent points for RATE, since the client reads them as longs).</item>
    /// </list>
    /// E.g. share 0.5, cap 2000, reference 15000, budget 90000: AMOUNT 3000 → +1500, total 4500, 60 left;
    /// AMOUNT 5000 → +2000 (capped), 45 left; AMOUNT 1000 → +500, nudge {3000, 4500}; RATE 0.1 → +0.05 (750 won on
    /// 15000), 120 left; RATE 0.3 → +0.15, capped (2250 &gt; 2000 won), 45 left.
    /// </summary>
    public static StubSupportPreview Preview(SupportRule rule, long budget, string method, double value, long minimumOrderAmount)
    {
        var isRate = method == "RATE";
        double platform;
        long perOrder;
        bool capped;
        if (isRate)
        {
            platform = Math.Floor(value * rule.PlatformShare * 100 + 1e-9) / 100;
            var raw = (long)Math.Floor(platform * Math.Max(minimumOrderAmount, rule.RateReferenceOrderAmount) + 1e-9);
            capped = raw > rule.MaxSupportAmount;
            perOrder = Math.Min(raw, rule.MaxSupportAmount);
        }
        else
        {
            var raw = value * rule.PlatformShare;
            capped = raw > rule.MaxSupportAmount;
            perOrder = capped ? rule.MaxSupportAmount : (long)Math.Floor(raw / 100 + 1e-9) * 100;
            platform = perOrder;
        }
        var remaining = perOrder > 0 ? (int)Math.Min(int.MaxValue, budget / perOrder) : 0;
        if (remaining == 0)
            (platform, capped) = (0, false);

        StubRaiseNudge? nudge = null;
        var threshold = isRate ? rule.NudgeBelowRate : rule.NudgeBelowAmount;
        if (value < threshold - 1e-9)
        {
            var at = Preview(rule, budget, method, threshold, minimumOrderAmount);
            double scale = isRate ? 100 : 1;
            nudge = new StubRaiseNudge((long)Math.Round(threshold * scale), (long)Math.Round(at.TotalCustomerDiscountValue * scale));
        }
        return new StubSupportPreview(method, value, platform, Math.Round(value + platform, 4), remaining, capped, isRate, nudge);
    }

    /// <summary>Null when fine, else why not: method RATE (0 &lt; value ≤ 0.5) or AMOUNT (whole won, 0 &lt; value ≤
    /// 15000); minimumOrderAmount absent/null or ≥ 0.</summary>
    private static string? Validate(DiscountBody? body) => body switch
    {
        null => "JSON body {\"discountMethod\",\"discountValue\",\"minimumOrderAmount\"} required",
        { DiscountMethod: not ("RATE" or "AMOUNT") } => "discountMethod must be RATE or AMOUNT",
        { DiscountValue: null } => "discountValue required",
        { DiscountMethod: "RATE", DiscountValue: <= 0 or > RateMax } => $"a RATE discountValue is a fraction in (0, {RateMax}]",
        { DiscountMethod: "AMOUNT" } when body.DiscountValue is <= 0 or > AmountMax || body.DiscountValue % 1 != 0 =>
            $"an AMOUNT discountValue is whole won in (0, {AmountMax}]",
        { MinimumOrderAmount: < 0 } => "minimumOrderAmount must be 0 or more",
        _ => null,
    };

    private static StubStoreDiscount Build(string id, DiscountBody body) => new(id, body.DiscountMethod!,
        body.DiscountValue!.Value, true, null,
        new StubDiscountCondition(body.MinimumOrderAmount is > 0 ? body.MinimumOrderAmount : null));

    /// <summary>The seeded promotion's numbers with dates around today (local, with offset): ended, its 7-day
    /// promotion 4 to 3 weeks ago and its 7-day after-period 3 to 2 weeks ago; or ongoing, from 3 days ago to 4
    /// days ahead, with no after-period figures yet.</summary>
    private static object? Performance(Store store)
    {
        var p = store.Seed.BrandPromotion;
        if (p == null || !store.Active)
            return null;
        var today = new DateTimeOffset(DateTime.Today);
        var start = store.Ongoing ? today.AddDays(-3) : today.AddDays(-28);
        var end = start.AddDays(7);
        string Iso(DateTimeOffset t) => t.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        return new
        {
            discountName = p.DiscountName, discountMethod = p.DiscountMethod, discountValue = p.DiscountValue,
            minimumOrderAmount = p.MinimumOrderAmount,
            startAt = Iso(start), endAt = Iso(end), afterStartAt = Iso(end), afterEndAt = Iso(end.AddDays(7)),
            duringOrderCount = p.DuringOrderCount, duringCustomerCount = p.DuringCustomerCount,
            duringRevenue = p.DuringRevenue, promotionOrderCount = p.PromotionOrderCount,
            afterPeriodEnded = !store.Ongoing,
            afterOrderCount = store.Ongoing ? 0 : p.AfterOrderCount,
            afterRevenue = store.Ongoing ? 0 : p.AfterRevenue,
        };
    }

    private static IResult NotFound(string id) => StubState.Error(404, 40400, "discount not found: " + id);

    private static IResult Locked() =>
        StubState.Error(409, 40901, "the store's discount is locked while it takes part in a running brand promotion");
}
