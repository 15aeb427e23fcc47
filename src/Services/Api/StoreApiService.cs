/*
 * Calls the store endpoints of the REST API. Each async method sends one request through ApiClient
 * and turns the returned JsonDocument into a model. Response payloads sit under "data", and the
 * static Parse methods read them with tolerant SafeGet helpers. Missing or mistyped fields become
 * "", 0, false or null instead of throwing. Each JsonDocument is disposed by its using block, so
 * parsers copy every value into plain objects before returning.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using welretec.Models;

namespace welretec.Services.Api;

/// <summary>
/// 운영 상태 / 브랜드 프로모션 참여 등 스토어 API.
/// </summary>
public class StoreApiService : IStoreApiService
{
    /// <summary>
    /// The single client all requests go through, set once by the constructor.
    /// </summary>
    private readonly ApiClient _api;

    public StoreApiService(ApiClient api)
    {
        _api = api;
    }

    public async Task<StoreOperationInfo> GetOperationInfoAsync()
    {
        using var doc = await _api.GetAsync("/api/v1/stores/operation-info");
        return ParseOperationInfo(doc.RootElement);
    }

    /// <summary>
    /// Public and static, so an already-fetched root can be parsed without a request. If "data" is
    /// missing or is not an object, a fresh StoreOperationInfo comes back with its own defaults.
    /// </summary>
    public static StoreOperationInfo ParseOperationInfo(JsonElement root)
    {
        var info = new StoreOperationInfo();
        if (root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object)
        {
            // SafeGetString yields "" for a missing key and the raw text for non-strings, so a
            // number 3 becomes "3".
            info.Status = SafeGetString(d, "status");
            info.OperationStatus = SafeGetString(d, "operationStatus");
            info.MenuBoardType = SafeGetString(d, "menuBoardType") ?? "";
            info.KycRemainingDays = SafeGetNullableInt(d, "kycRemainingDays");
            info.ManualClosureReasonLabel = SafeGetString(d, "manualClosureReasonLabel");
            // Any other text, including "" from a missing key, falls through to Direct.
            info.ManualClosureRelease = (SafeGetString(d, "manualClosureRelease")) switch
            {
                "NOT_ALLOWED" => OwnerRelease.NotAllowed,
                "REQUIRES_POS_ONLINE" => OwnerRelease.RequiresPosOnline,
                _ => OwnerRelease.Direct
            };

            // Schedule fields are touched only when operationSchedule is an object; otherwise they
            // keep their defaults.
            if (d.TryGetProperty("operationSchedule", out var sch) && sch.ValueKind == JsonValueKind.Object)
            {
                info.Is24Hours = SafeGetBool(sch, "open24Hours");
                if (sch.TryGetProperty("businessHours", out var bh) && bh.ValueKind == JsonValueKind.Object)
                {
                    // Set as soon as the object exists, even when the time text cannot be built
                    // below.
                    info.HasBusinessHours = true;
                    var st = SafeGetString(bh, "startTime");
                    var et = SafeGetString(bh, "endTime");
                    // Both ends must be non-empty; "09:00" and "22:00" give "09:00 ~ 22:00".
                    if (!string.IsNullOrEmpty(st) && !string.IsNullOrEmpty(et))
                        info.BusinessHoursText = $"{st} ~ {et}";
                }
                if (sch.TryGetProperty("breakHours", out var bk) && bk.ValueKind == JsonValueKind.Object)
                {
                    var st = SafeGetString(bk, "startTime");
                    var et = SafeGetString(bk, "endTime");
                    if (!string.IsNullOrEmpty(st) && !string.IsNullOrEmpty(et))
                        info.BreakTimeText = $" (휴게시간 {st} ~ {et})";
                }
            }
            // Appends into lists owned by info, skipping non-string items.
            CollectStringArray(d, "inactiveReasons", info.InactiveReasons);
            CollectStringArray(d, "rejectReasons", info.RejectReasons);
        }
        return info;
    }

    public async Task<bool> ResumeOrderReceptionAsync()
    {
        using var doc = await _api.PostAsync("/api/v1/stores/order-reception/resume", new { requestedBy = "POS" });
        var root = doc.RootElement;
        // True only when data.resumed is the JSON value true; a missing data property gives false.
        return root.TryGetProperty("data", out var d) && SafeGetBool(d, "resumed");
    }

    public async Task ToggleManualClosureAsync(bool closed)
    {
        var body = JsonSerializer.Serialize(new { closed });
        // The response body is not read; the document is only disposed.
        using var doc = await _api.PutAsync("/api/v1/stores/manual-closure", body);
    }

    public async Task<bool> GetAutoAcceptOrdersAsync()
    {
        using var doc = await _api.GetAsync("/api/v1/stores/auto-accept-orders");
        var root = doc.RootElement;
        // A missing data property or a non-true autoAccept reads as false.
        return root.TryGetProperty("data", out var d) && SafeGetBool(d, "autoAccept");
    }

    public async Task SetAutoAcceptOrdersAsync(bool autoAccept)
    {
        var body = JsonSerializer.Serialize(new { autoAccept });
        // Sends {"autoAccept": value} and ignores the response body.
        using var doc = await _api.PutAsync("/api/v1/stores/auto-accept-orders", body);
    }

    // ==================== 브랜드 프로모션 참여(온/오프) ====================

    public async Task<StoreDiscount?> GetStoreDiscountAsync()
    {
        using var doc = await _api.GetAsync("/api/v1/stores/discounts");
        // Returns null when the response carries no data object.
        return ParseStoreDiscountEnvelope(doc.RootElement);
    }

    public async Task<StoreDiscount> CreateStoreDiscountAsync(StoreDiscountRequest request)
    {
        // The anonymous body object goes to PostAsync as is, while update serializes it to a
        // string before PutAsync.
        using var doc = await _api.PostAsync("/api/v1/stores/discounts", ToRequestBody(request));
        return ParseStoreDiscountEnvelope(doc.RootElement) ?? throw new InvalidOperationException("즉시할인 생성 응답에 data 가 없습니다.");
    }

    public async Task<StoreDiscount> UpdateStoreDiscountAsync(string discountId, StoreDiscountRequest request)
    {
        var body = JsonSerializer.Serialize(ToRequestBody(request));
        // discountId is inserted into the path without escaping.
        using var doc = await _api.PutAsync($"/api/v1/stores/discounts/{discountId}", body);
        return ParseStoreDiscountEnvelope(doc.RootElement) ?? throw new InvalidOperationException("즉시할인 수정 응답에 data 가 없습니다.");
    }

    public async Task DeleteStoreDiscountAsync(string discountId)
    {
        // Deletion result is not inspected beyond whatever ApiClient does.
        using var doc = await _api.DeleteAsync($"/api/v1/stores/discounts/{discountId}");
    }

    public async Task<DiscountSupportPreview> GetDiscountSupportPreviewAsync(DiscountMethod method, double value, long minimumOrderAmount)
    {
        // Invariant culture keeps "." as the decimal point on any locale, and "R" keeps every
        // digit. Example: Rate, 10, 15000 gives
        // "discountMethod=RATE&discountValue=10&minimumOrderAmount=15000".
        var query = $"discountMethod={ToServerMethod(method)}&" +
                    $"discountValue={value.ToString("R", CultureInfo.InvariantCulture)}&" +
                    $"minimumOrderAmount={minimumOrderAmount.ToString(CultureInfo.InvariantCulture)}";
        using var doc = await _api.GetAsync($"/api/v1/stores/discounts/support-preview?{query}");
        return ParseSupportPreview(DataOf(doc.RootElement));
    }

    public async Task<StoreDiscountPerformance> GetStoreDiscountPerformanceAsync()
    {
        using var doc = await _api.GetAsync("/api/v1/stores/discounts/performance");
        // ParsePerformance checks the element kind itself, so a missing data property yields an
        // empty performance.
        return ParsePerformance(DataOf(doc.RootElement));
    }

    public async Task<BrandPromotionParticipation> GetBrandPromotionParticipationAsync()
    {
        using var doc = await _api.GetAsync("/api/v1/stores/brand-promotion-participation");
        // Missing data yields a participation with false flags and null method and value.
        return ParseBrandPromotionParticipation(DataOf(doc.RootElement));
    }

    // 온보딩 신청서의 discountRewardRegistrationStep.status 만 읽는다. 없거나 비어 있으면 null.
    public async Task<string?> GetDiscountRewardRegistrationStatusAsync()
    {
        using var doc = await _api.GetAsync("/api/v1/onboarding/onboarding-application");
        var data = DataOf(doc.RootElement);
        // Null when data or discountRewardRegistrationStep is absent or not an object.
        if (data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("discountRewardRegistrationStep", out var step) ||
            step.ValueKind != JsonValueKind.Object) return null;
        var status = SafeGetString(step, "status");
        // Folds "" into null so callers test a single case.
        return string.IsNullOrEmpty(status) ? null : status;
    }

    public async Task UpdateDiscountRewardRegistrationStatusAsync(string status)
    {
        var body = JsonSerializer.Serialize(new { status });
        // Sends {"status": status}; the response is not read.
        using var doc = await _api.PutAsync("/api/v1/onboarding/discount-reward/status", body);
    }

    private static object ToRequestBody(StoreDiscountRequest request)
    {
        // With default JsonSerializer options, as on the update path, a null MinimumOrderAmount is
        // written as "minimumOrderAmount":null.
        return new
        {
            discountMethod = ToServerMethod(request.Method),
            discountValue = request.Value,
            minimumOrderAmount = request.MinimumOrderAmount
        };
    }

    internal static string ToServerMethod(DiscountMethod method)
    {
        // Fixed and its aliases go out as "AMOUNT", which ParseDiscountMethod reads back as Fixed,
        // so the method round-trips.
        return method == DiscountMethod.Rate ? "RATE" : "AMOUNT";
    }

    private static JsonElement DataOf(JsonElement root)
    {
        // A missing "data" gives default(JsonElement) with ValueKind Undefined.
        // ParseStoreDiscountEnvelope, ParsePerformance and ParseBrandPromotionParticipation test
        // ValueKind before reading.
        return root.TryGetProperty("data", out var d) ? d : default;
    }

    public static StoreDiscount? ParseStoreDiscountEnvelope(JsonElement root)
    {
        var data = DataOf(root);
        // A null or array data value also gives null.
        return data.ValueKind == JsonValueKind.Object ? ParseStoreDiscount(data) : null;
    }

    /// <summary>StoreDiscountResponse 객체 하나를 파싱한다.</summary>
    public static StoreDiscount ParseStoreDiscount(JsonElement el)
    {
        // Method comes from ParseDiscountMethod, so any string other than "RATE" becomes Fixed.
        var item = new StoreDiscount
        {
            Id = SafeGetString(el, "id"),
            Method = MenuStatusExtensions.ParseDiscountMethod(SafeGetString(el, "discountMethod")),
            Value = SafeGetDouble(el, "discountValue"),
            IsEditable = !(el.TryGetProperty("isEditable", out var e) && e.ValueKind == JsonValueKind.False),
            NotEditableReason = TryGetString(el, "notEditableReason"),
        };
        // The minimum amount is nested under condition; when condition is absent it stays null.
        if (el.TryGetProperty("condition", out var c) && c.ValueKind == JsonValueKind.Object)
        {
            item.MinimumOrderAmount = SafeGetNullableLong(c, "minimumOrderAmount");
        }
        return item;
    }

    /// <summary>DiscountSupportPreviewResponse 파싱. raiseNudge 가 없으면 null.</summary>
    public static DiscountSupportPreview ParseSupportPreview(JsonElement el)
    {
        var preview = new DiscountSupportPreview
        {
            Method = MenuStatusExtensions.ParseDiscountMethod(SafeGetString(el, "discountMethod")),
            OwnerDiscountValue = SafeGetDouble(el, "ownerDiscountValue"),
            PlatformSupportValue = SafeGetDouble(el, "platformSupportValue"),
            TotalCustomerDiscountValue = SafeGetDouble(el, "totalCustomerDiscountValue"),
            RemainingSupportCount = SafeGetNullableInt(el, "remainingSupportCount") ?? 0,
            MaxAmountCapped = SafeGetBool(el, "maxAmountCapped"),
            IsRate = SafeGetBool(el, "isRate"),
        };
        // RaiseNudge is created only for an object, and its missing inner values become 0.
        if (el.TryGetProperty("raiseNudge", out var n) && n.ValueKind == JsonValueKind.Object)
        {
            preview.RaiseNudge = new DiscountRaiseNudge
            {
                SuggestedDiscountValue = SafeGetNullableLong(n, "suggestedDiscountValue") ?? 0,
                SuggestedTotalCustomerDiscount = SafeGetNullableLong(n, "suggestedTotalCustomerDiscount") ?? 0,
            };
        }
        return preview;
    }

    /// <summary>StoreDiscountPerformanceResponse 파싱. brandPromotion 이 없으면 빈 performance.</summary>
    public static StoreDiscountPerformance ParsePerformance(JsonElement el)
    {
        var perf = new StoreDiscountPerformance();
        // Both early returns leave BrandPromotion null.
        if (el.ValueKind != JsonValueKind.Object) return perf;
        if (!el.TryGetProperty("brandPromotion", out var b) || b.ValueKind != JsonValueKind.Object) return perf;

        perf.BrandPromotion = new BrandPromotionPerformance
        {
            DiscountName = SafeGetString(b, "discountName"),
            Method = MenuStatusExtensions.ParseDiscountMethod(SafeGetString(b, "discountMethod")),
            Value = SafeGetDouble(b, "discountValue"),
            MinimumOrderAmount = SafeGetNullableLong(b, "minimumOrderAmount"),
            StartAt = SafeGetDate(b, "startAt"),
            EndAt = SafeGetDate(b, "endAt"),
            DuringOrderCount = SafeGetNullableInt(b, "duringOrderCount") ?? 0,
            DuringCustomerCount = SafeGetNullableInt(b, "duringCustomerCount") ?? 0,
            DuringRevenue = SafeGetNullableLong(b, "duringRevenue") ?? 0,
            PromotionOrderCount = SafeGetNullableInt(b, "promotionOrderCount") ?? 0,
            AfterStartAt = SafeGetDate(b, "afterStartAt"),
            AfterEndAt = SafeGetDate(b, "afterEndAt"),
            AfterPeriodEnded = SafeGetBool(b, "afterPeriodEnded"),
            AfterOrderCount = SafeGetNullableInt(b, "afterOrderCount") ?? 0,
            AfterRevenue = SafeGetNullableLong(b, "afterRevenue") ?? 0,
        };
        return perf;
    }

    /// <summary>BrandPromotionParticipationResponse 파싱. discountMethod/discountValue 가 없으면 null.</summary>
    public static BrandPromotionParticipation ParseBrandPromotionParticipation(JsonElement el)
    {
        var p = new BrandPromotionParticipation();
        if (el.ValueKind != JsonValueKind.Object) return p;
        p.IsParticipating = SafeGetBool(el, "isParticipating");
        p.IsBrandPromotionActive = SafeGetBool(el, "isBrandPromotionActive");
        // Null when discountMethod is missing or not a string; any other string goes through
        // ParseDiscountMethod, so unknown text gives Fixed.
        p.Method = TryGetString(el, "discountMethod") is { } m ? MenuStatusExtensions.ParseDiscountMethod(m) : null;
        // Only a JSON number sets Value; null, a string or a missing key leave it null.
        p.Value = el.TryGetProperty("discountValue", out var vEl) && vEl.ValueKind == JsonValueKind.Number ? vEl.GetDouble() : null;
        return p;
    }

    /// <summary>선택 string 필드(문자열/JSON null/누락) → string? (SafeGetString 의 빈 문자열 기본값과 달리 null 구분 필요).</summary>
    private static string? TryGetString(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var e)) return null;
        // JSON null, numbers and other non-strings all give null.
        return e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    }

    private static double SafeGetDouble(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var e)) return 0.0;
        // A non-number gives 0.0, the same value as a real zero.
        return e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0.0;
    }

    /// <summary>JSON 숫자를 long 으로 읽는다. 누락/비숫자는 null.</summary>
    private static long? SafeGetNullableLong(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var e)) return null;
        if (e.ValueKind != JsonValueKind.Number) return null;
        // TryGetInt64 fails for fractional values, and these are then rounded as doubles.
        // Math.Round rounds halves to even, so 1500.6 gives 1501 and 2.5 gives 2.
        return e.TryGetInt64(out var i64) ? i64 : (long)Math.Round(e.GetDouble());
    }

    /// <summary>ISO-8601 문자열을 파싱한다. 누락/비문자열/파싱 실패는 기본값.</summary>
    private static DateTimeOffset SafeGetDate(JsonElement el, string prop)
    {
        var raw = TryGetString(el, prop);
        // AssumeUniversal reads a timestamp without an offset as UTC; one with an offset keeps it.
        return raw != null && DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dto) ? dto : default;
    }

    private static string SafeGetString(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var e)) return "";
        // Non-string kinds return their text, so a number 42 gives "42".
        return e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.ToString();
    }

    private static bool SafeGetBool(JsonElement el, string prop)
    {
        // Only JSON true counts; the string "true" or the number 1 gives false.
        return el.TryGetProperty(prop, out var e) && e.ValueKind == JsonValueKind.True;
    }

    private static int? SafeGetNullableInt(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var e)) return null;
        if (e.ValueKind == JsonValueKind.Null) return null;
        // GetInt32 throws for a fractional number or one outside int range, unlike
        // SafeGetNullableLong, which rounds.
        return e.ValueKind == JsonValueKind.Number ? e.GetInt32() : null;
    }

    private static void CollectStringArray(JsonElement el, string prop, List<string> sink)
    {
        // A missing or non-array property leaves sink unchanged.
        if (!el.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array) return;
        foreach (var item in arr.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
                sink.Add(item.GetString() ?? "");
        }
    }
}
