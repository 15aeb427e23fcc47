/*
 * Wraps order endpoints: it reads order JSON responses into app models and sends order state
 * changes by POST. Each method makes one `ApiClient` request. The shared `ParseOrder` turns one
 * order element into an `Order`, together with its customer, items, options, discounts and cancel
 * reason. The `SafeGet*` helpers return defaults such as 0, "", null or false for missing or
 * mistyped fields, so a partial payload still yields an object. `TryGetAcceptanceTimeoutCancel`
 * reads a body shaped `{"order":...}` or `{"data":{"order":...}}` and reports whether it describes
 * an order canceled for acceptance timeout.
 */
using System.Text.Json;
using welretec.Models;
using welretec.Services.Polling;

namespace welretec.Services.Api;

/// <summary>
/// Stateless apart from the injected client, so every method can be called in any order and
/// concurrently as far as `ApiClient` allows.
/// </summary>
public class OrderApiService : IOrderApiService
{
    private readonly ApiClient _api;

    public OrderApiService(ApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// A response without `data` yields an `OrderCount` with its own defaults; a missing or
    /// non-numeric field inside `data` becomes 0.
    /// </summary>
    public async Task<OrderCount> GetOrderCountAsync()
    {
        using var doc = await _api.GetAsync("/api/v1/orders/count");
        var root = doc.RootElement;
        var count = new OrderCount();
        if (root.TryGetProperty("data", out var data))
        {
            count.New = SafeGetInt(data, "new");
            count.InProgress = SafeGetInt(data, "inProgress");
            count.Total = SafeGetInt(data, "total");
            count.CanceledToday = SafeGetInt(data, "canceledToday");
            count.PickupCompletedToday = SafeGetInt(data, "pickupCompletedToday");
        }
        return count;
    }

    /// <summary>
    /// Same request and parsing as the snapshot variant, discarding the raw JSON.
    /// </summary>
    public async Task<List<Order>> GetOngoingOrdersAsync()
    {
        var snapshots = await GetOngoingOrderSnapshotsAsync();
        return snapshots.Select(s => s.Order).ToList();
    }

    /// <summary>
    /// `/api/v1/orders/ongoing` 응답의 <c>data</c> 배열 원시 JSON까지 함께 보존한다.
    /// </summary>
    public async Task<List<PolledOrder>> GetOngoingOrderSnapshotsAsync()
    {
        // A missing `data`, or a `data` that is neither an array nor an object holding an `items`
        // array, gives an empty list rather than an error.
        using var doc = await _api.GetAsync("/api/v1/orders/ongoing");
        var root = doc.RootElement;
        var orders = new List<PolledOrder>();
        if (root.TryGetProperty("data", out var dataEl))
        {
            // data 가 직접 배열이거나, { items: [...] } 형태일 수 있음
            JsonElement items;
            if (dataEl.ValueKind == JsonValueKind.Array)
                items = dataEl;
            else if (dataEl.ValueKind == JsonValueKind.Object && dataEl.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
                items = itemsEl;
            else
                return orders;

            // `Clone` is needed because `doc` is disposed when the method returns; the cloned
            // element stays readable after that.
            foreach (var el in items.EnumerateArray())
                orders.Add(new PolledOrder(ParseOrder(el), el.Clone()));
        }
        return orders;
    }

    /// <summary>
    /// `from` and `to` are URL-escaped and passed as given. Both response shapes are accepted; the
    /// object form is checked first, but the two kinds are exclusive, so the order of checks does
    /// not change the result.
    /// </summary>
    public async Task<List<Order>> GetFinishedOrdersAsync(string from, string to, string sortType = "DESC")
    {
        var url = $"/api/v1/orders/finished?from={Uri.EscapeDataString(from)}&to={Uri.EscapeDataString(to)}&sortType={sortType}";
        using var doc = await _api.GetAsync(url);
        var root = doc.RootElement;
        var orders = new List<Order>();
        if (root.TryGetProperty("data", out var dataEl))
        {
            JsonElement items;
            if (dataEl.ValueKind == JsonValueKind.Object && dataEl.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
                items = itemsEl;
            else if (dataEl.ValueKind == JsonValueKind.Array)
                items = dataEl;
            else
                return orders;

            foreach (var el in items.EnumerateArray())
                orders.Add(ParseOrder(el));
        }
        return orders;
    }

    public async Task AcceptOrderAsync(string orderId, int estimatedPreparationTime)
    {
        // 정수(분)가 아닌 ISO 8601 절대 시각으로 전송.
        var dateTime = FormatEstimatedPreparationTime(estimatedPreparationTime, DateTimeOffset.Now);
        // The body serializes as `{"estimatedPreparationTime": "<timestamp>"}` using the anonymous
        // object's property name.
        await _api.PostAsync($"/api/v1/orders/{orderId}/accept", new { estimatedPreparationTime = dateTime });
    }

    /// <summary>
    /// 조리시간(분) → 절대 시각(ISO 8601 offset). now + minutes ("yyyy-MM-ddTHH:mm:sszzz").
    /// </summary>
    public static string FormatEstimatedPreparationTime(int minutes, DateTimeOffset now)
        => now.AddMinutes(minutes).ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);

    public async Task CompletePreparationAsync(string orderId)
    {
        // A null body sends the POST with no payload; the transition is chosen by the path alone.
        await _api.PostAsync($"/api/v1/orders/{orderId}/complete-preparation", null);
    }

    public async Task CompletePickupAsync(string orderId)
    {
        await _api.PostAsync($"/api/v1/orders/{orderId}/complete-pickup", null);
    }

    public async Task CancelOrderAsync(string orderId, string reason)
    {
        await _api.PostAsync($"/api/v1/orders/{orderId}/cancel", new { reason });
    }

    public async Task<Order?> GetOrderDetailAsync(string orderId)
    {
        try
        {
            var raw = await GetOrderDetailRawAsync(orderId);
            // A null result means the raw fetch failed. A parse exception is also swallowed by the
            // catch below, so callers cannot tell a failed request from a malformed order.
            return raw.HasValue ? ParseOrder(raw.Value) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 원시 주문 상세 단건 JSON (<c>GET /api/v1/orders/{orderId}</c>, <c>data</c> 언랩).
    /// 실패 시 <c>null</c>을 돌려준다.
    /// </summary>
    public async Task<JsonElement?> GetOrderDetailRawAsync(string orderId)
    {
        // Any exception from the request or the JSON access turns into null.
        try
        {
            using var doc = await _api.GetAsync($"/api/v1/orders/{orderId}");
            var root = doc.RootElement;
            // Falls back to the whole root when there is no `data` wrapper, so both wrapped and
            // bare responses work.
            var dataEl = root.TryGetProperty("data", out var d) ? d : root;
            // Cloned so the element outlives the disposed `JsonDocument`.
            return dataEl.Clone();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 조리 완료 재알림 요청 (본문 없는 POST).
    /// </summary>
    public async Task RenotifyPreparationCompleteAsync(string orderId)
    {
        await _api.PostAsync($"/api/v1/orders/{orderId}/re-notify-preparation-complete", null);
    }

    /// <summary>
    /// Exceptions are not caught here, unlike the detail methods, so request failures reach the
    /// caller.
    /// </summary>
    public async Task<CustomerPhoneNumber?> GetCustomerPhoneNumberAsync(string orderId)
    {
        using var doc = await _api.GetAsync($"/api/v1/orders/{orderId}/customer-phone-number");
        var root = doc.RootElement;
        JsonElement dataEl;
        if (root.TryGetProperty("data", out var d))
            dataEl = d;
        else
            dataEl = root;

        return new CustomerPhoneNumber
        {
            PhoneNumber = SafeGetString(dataEl, "phoneNumber"),
            IsSafeNumber = SafeGetBool(dataEl, "isSafeNumber")
        };
    }

    /// <summary>
    /// Public and static so that polled or pushed JSON can be parsed without a request. Missing
    /// fields become defaults, but a present numeric field that does not fit an int (for example
    /// 1.5) makes `GetInt32` throw.
    /// </summary>
    public static Order ParseOrder(JsonElement el)
    {
        var order = new Order
        {
            Id = SafeGetString(el, "id"),
            OrderNumber = SafeGetString(el, "orderNumber"),
            Title = SafeGetString(el, "title"),
            Status = ParseOrderStatus(SafeGetString(el, "status")),
            TotalPrice = SafeGetDecimal(el, "totalPrice"),
            FinalPrice = SafeGetDecimal(el, "finalPrice"),
            MenuDiscountedPrice = SafeGetDecimal(el, "menuDiscountedPrice"),
            CustomerMemo = SafeGetStringOrNull(el, "customerMemo"),
        };

        // `DateTime.TryParse` uses the current culture. A value carrying a UTC or offset
        // designator is converted to local time, and unparseable text leaves `OrderedAt`
        // unchanged.
        if (el.TryGetProperty("orderedAt", out var orderedAtEl) && orderedAtEl.ValueKind == JsonValueKind.String &&
            DateTime.TryParse(orderedAtEl.GetString(), out var orderedAt))
            order.OrderedAt = orderedAt;

        if (el.TryGetProperty("acceptedAt", out var acceptedAtEl) && acceptedAtEl.ValueKind == JsonValueKind.String &&
            DateTime.TryParse(acceptedAtEl.GetString(), out var acceptedAt))
            order.AcceptedAt = acceptedAt;

        // estimatedPreparationTime: 문자열(ISO 8601 datetime, 예: "2026-07-06T03:57:43.843Z")이면
        // 예상 픽업 시각으로, 숫자면 조리시간(분)으로 읽는다.
        if (el.TryGetProperty("estimatedPreparationTime", out var prepEl))
        {
            // Only one of the two properties is set per order. A string fills `ExpectedPickupAt`
            // and leaves `EstimatedPreparationTime` at its default; a number does the reverse.
            if (prepEl.ValueKind == JsonValueKind.String)
            {
                if (DateTime.TryParse(prepEl.GetString(), out var prepTime))
                {
                    order.ExpectedPickupAt = prepTime;
                }
            }
            else if (prepEl.ValueKind == JsonValueKind.Number)
            {
                order.EstimatedPreparationTime = prepEl.GetInt32();
            }
        }

        // 노출용 추천 조리시간(분) / 매장 최근 주문기반 적용 여부.
        if (el.TryGetProperty("suggestedPreparationMinutes", out var suggestedEl) && suggestedEl.ValueKind == JsonValueKind.Number)
            order.SuggestedPreparationMinutes = suggestedEl.GetInt32();

        // A boolean is taken only from a JSON `true` or `false`. A string such as "true" is
        // ignored here, unlike in `SafeGetBool`.
        if (el.TryGetProperty("suggestedPreparationBasedOnStoreHistory", out var basedOnHistoryEl))
        {
            if (basedOnHistoryEl.ValueKind == JsonValueKind.True || basedOnHistoryEl.ValueKind == JsonValueKind.False)
                order.SuggestedPreparationBasedOnStoreHistory = basedOnHistoryEl.GetBoolean();
        }

        order.CancelReason = ParseCancelReason(el);

        // 조리 완료 재알림 횟수(서버 reNotification 객체).
        if (el.TryGetProperty("reNotification", out var renEl) && renEl.ValueKind == JsonValueKind.Object)
        {
            // `currentCount` always overwrites the count (0 when it is missing). `maxCount`
            // replaces the model's value only when it is positive, so 0 or a missing value keeps
            // whatever default `Order` has.
            order.RenotifyCount = SafeGetInt(renEl, "currentCount");
            var maxCount = SafeGetInt(renEl, "maxCount");
            if (maxCount > 0)
                order.MaxRenotifyCount = maxCount;
        }

        // Customer
        if (el.TryGetProperty("customer", out var custEl) && custEl.ValueKind == JsonValueKind.Object)
        {
            // nickname 없으면 name → displayName 순으로 fallback
            var nickname = SafeGetString(custEl, "nickname");
            // `IsNullOrEmpty` makes an empty nickname fall through as well; for example, nickname
            // "" and name "Kim" yields "Kim". When all three fields are missing, the nickname is
            // "".
            if (string.IsNullOrEmpty(nickname))
                nickname = SafeGetString(custEl, "name");
            if (string.IsNullOrEmpty(nickname))
                nickname = SafeGetString(custEl, "displayName");

            order.Customer = new Customer
            {
                Nickname = nickname,
                ProfileImageUrl = SafeGetStringOrNull(custEl, "profileImageUrl")
            };

            // The whole customer block is skipped when `customer` is missing or is not an object,
            // leaving `order.Customer` as the model default.
            if (custEl.TryGetProperty("followedAt", out var followEl) &&
                followEl.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(followEl.GetString(), out var followed))
                order.Customer.FollowedAt = followed;

            // storeOrderCount(매장별 주문 수) 파싱.
            if (custEl.TryGetProperty("storeOrderCount", out var storeOrderEl) && storeOrderEl.ValueKind == JsonValueKind.Number && storeOrderEl.TryGetInt32(out var storeOrderCount))
                order.Customer.StoreOrderCount = storeOrderCount;
        }
        // 결제 명세(paymentDetail). paymentDetail.payAmount를 우선 사용한다 (폴백: finalPrice).
        if (el.TryGetProperty("paymentDetail", out var payEl) &&
            payEl.ValueKind == JsonValueKind.Object &&
            payEl.TryGetProperty("payAmount", out var payAmountEl) &&
            payAmountEl.ValueKind == JsonValueKind.Number)
        {
            // Example: `finalPrice` 12000 with `paymentDetail.payAmount` 10000 gives `PayAmount`
            // 10000. With no paymentDetail, or a non-numeric payAmount, the else branch gives
            // 12000.
            order.PayAmount = payAmountEl.GetDecimal();
        }
        else
        {
            order.PayAmount = order.FinalPrice;
        }

        // Discounts
        order.Discounts = ParseDiscounts(el);

        // OrderItems
        if (el.TryGetProperty("orderItems", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
        {
            // Items keep the server's array order. An item without a `menu` object is still added,
            // but with no `Menu` assigned.
            foreach (var itemEl in itemsEl.EnumerateArray())
            {
                var item = new OrderItem
                {
                    Quantity = SafeGetInt(itemEl, "quantity"),
                    TotalPrice = SafeGetDecimal(itemEl, "totalPrice"),
                    DiscountedTotalPrice = SafeGetDecimal(itemEl, "discountedTotalPrice")
                };

                // Options are read only under `menu`, so they are attached to `item.Menu` and are
                // never stored on the item itself.
                if (itemEl.TryGetProperty("menu", out var menuEl) && menuEl.ValueKind == JsonValueKind.Object)
                {
                    item.Menu = new OrderItemMenu
                    {
                        Id = SafeGetLong(menuEl, "id"),
                        Name = SafeGetString(menuEl, "name"),
                        Price = SafeGetDecimal(menuEl, "price"),
                        TotalPrice = SafeGetDecimal(menuEl, "totalPrice")
                    };

                    // Options
                    if (menuEl.TryGetProperty("options", out var optsEl) && optsEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var optEl in optsEl.EnumerateArray())
                        {
                            var opt = new OrderItemOption
                            {
                                Name = SafeGetString(optEl, "name")
                            };

                            if (optEl.TryGetProperty("optionItems", out var oiEl) && oiEl.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var oiItemEl in oiEl.EnumerateArray())
                                {
                                    opt.OptionItems.Add(new OrderItemOptionItem
                                    {
                                        Name = SafeGetString(oiItemEl, "name"),
                                        Price = SafeGetDecimal(oiItemEl, "price"),
                                        TotalPrice = SafeGetDecimal(oiItemEl, "totalPrice")
                                    });
                                }
                            }

                            item.Menu.Options.Add(opt);
                        }
                    }
                }

                order.OrderItems.Add(item);
            }
        }

        return order;
    }

    /// <summary>
    /// 할인 목록 파싱. 1차 원천은 <c>paymentDetail.discounts[]</c>(결제 명세 기준 할인).
    /// 없을 때만 최상위 <c>discounts[]</c>(또는 <c>orderDiscounts[]</c>) 배열 형태, 그것도 없으면
    /// 레거시 단일 객체 <c>orderDiscount</c>를 보조로 확인한다. 각 할인 항목별 분담 주체는
    /// <c>createdBy</c>/<c>bearerShare</c> 문자열에서 판정한다.
    /// </summary>
    private static List<OrderDiscount> ParseDiscounts(JsonElement el)
    {
        // Only one source contributes. The first source that yields at least one discount is
        // returned as is, so sources are never merged.
        var discounts = new List<OrderDiscount>();

        if (el.TryGetProperty("paymentDetail", out var payEl) &&
            payEl.ValueKind == JsonValueKind.Object &&
            payEl.TryGetProperty("discounts", out var payDiscsEl) &&
            payDiscsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var discEl in payDiscsEl.EnumerateArray())
            {
                if (discEl.ValueKind != JsonValueKind.Object)
                    continue;
                discounts.Add(ParseSingleDiscount(discEl));
            }

            // Entries that are not objects are skipped. If the array holds only such entries, the
            // count stays 0 and the top-level arrays are tried next.
            if (discounts.Count > 0)
                return discounts;
        }

        // `discounts` is checked before `orderDiscounts`. The shared list is still empty when the
        // second name is reached, so whichever name first produces entries wins.
        foreach (var arrayName in new[] { "discounts", "orderDiscounts" })
        {
            if (!el.TryGetProperty(arrayName, out var arrEl) || arrEl.ValueKind != JsonValueKind.Array)
                continue;

            foreach (var discEl in arrEl.EnumerateArray())
            {
                if (discEl.ValueKind != JsonValueKind.Object)
                    continue;
                discounts.Add(ParseSingleDiscount(discEl));
            }

            if (discounts.Count > 0)
                return discounts;
        }

        // Reached only when every array source produced nothing. Unlike `ParseSingleDiscount`,
        // this path does not try `discountValue` and does not read store share or coupon code.
        if (el.TryGetProperty("orderDiscount", out var discEl2) && discEl2.ValueKind == JsonValueKind.Object)
        {
            var amount = SafeGetDecimal(discEl2, "discountAmount");
            if (amount == 0) amount = SafeGetDecimal(discEl2, "amount");
            // A zero or negative amount drops the legacy discount entirely, so the method returns
            // an empty list.
            if (amount > 0)
            {
                discounts.Add(new OrderDiscount
                {
                    Name = SafeGetString(discEl2, "name"),
                    Amount = amount,
                    CreatedBy = ParseCreatedBy(SafeGetStringOrNull(discEl2, "createdBy")
                        ?? SafeGetStringOrNull(discEl2, "bearerShare"))
                });
            }
        }

        return discounts;
    }

    private static OrderDiscount ParseSingleDiscount(JsonElement discEl)
    {
        // The first non-zero amount field wins. Example: `discountAmount` 0 and `amount` 1500
        // gives 1500; if all three are 0 or missing, the amount is 0 and the entry is still kept.
        var amount = SafeGetDecimal(discEl, "discountAmount");
        if (amount == 0) amount = SafeGetDecimal(discEl, "amount");
        if (amount == 0) amount = SafeGetDecimal(discEl, "discountValue");

        // `createdBy` takes precedence. `bearerShare` is used only when `createdBy` is missing,
        // null or not a string.
        var createdByRaw = SafeGetStringOrNull(discEl, "createdBy")
            ?? SafeGetStringOrNull(discEl, "bearerShare");

        return new OrderDiscount
        {
            Name = SafeGetString(discEl, "name"),
            Amount = amount,
            CreatedBy = ParseCreatedBy(createdByRaw),
            StoreBearerShareAmount = SafeGetDecimal(discEl, "storeBearerShareAmount"),
            CouponCode = SafeGetStringOrNull(discEl, "couponCode")
        };
    }

    /// <summary>
    /// 컨테이너(<c>order</c> 또는 <c>data.order</c>)에서 Order 객체를 찾는다.
    /// </summary>
    private static bool TryGetOrderElement(JsonElement body, out JsonElement orderEl)
    {
        // A top-level `order` object takes precedence over `data.order`. A non-object `order`
        // falls through to the nested check.
        if (body.TryGetProperty("order", out orderEl) && orderEl.ValueKind == JsonValueKind.Object)
            return true;
        if (body.TryGetProperty("data", out var dataEl) &&
            dataEl.ValueKind == JsonValueKind.Object &&
            dataEl.TryGetProperty("order", out orderEl) &&
            orderEl.ValueKind == JsonValueKind.Object)
            return true;
        // Resets the out value, because a failed `TryGetProperty` above may have left it holding a
        // non-object element.
        orderEl = default;
        return false;
    }

    /// <summary>
    /// Order 요소에서 취소 사유 코드를 추출한다. <c>cancelReason</c>은
    /// <c>{ "type": "ACCEPTANCE_TIMEOUT" }</c> 같은 객체일 수 있으므로 객체 내부 문자열 필드도 확인한다.
    /// </summary>
    private static string? ExtractCancelReasonCode(JsonElement el)
    {
        string? raw = null;
        // A string is used as is; an object is searched field by field. Any other kind, such as a
        // number, leaves `raw` null.
        if (el.TryGetProperty("cancelReason", out var cancelEl))
        {
            if (cancelEl.ValueKind == JsonValueKind.String)
            {
                raw = cancelEl.GetString();
            }
            else if (cancelEl.ValueKind == JsonValueKind.Object)
            {
                // The first string field in this order wins. For example, `{"type": 5, "reason":
                // "SOLD_OUT"}` yields "SOLD_OUT" because the numeric `type` is skipped.
                foreach (var field in new[] { "type", "reason", "code", "value" })
                {
                    if (cancelEl.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String)
                    {
                        raw = v.GetString();
                        break;
                    }
                }
            }
        }

        // `canceledReason` is consulted only when `cancelReason` gave nothing usable, including an
        // empty string.
        if (string.IsNullOrEmpty(raw) &&
            el.TryGetProperty("canceledReason", out var altEl) &&
            altEl.ValueKind == JsonValueKind.String)
        {
            raw = altEl.GetString();
        }

        return raw;
    }

    private static CancelReason? ParseCancelReason(JsonElement el)
    {
        var raw = ExtractCancelReasonCode(el);

        // The match is exact and case-sensitive. Null, unknown codes and lowercase variants all
        // map to null, meaning no known reason.
        return raw switch
        {
            "SOLD_OUT" => CancelReason.SoldOut,
            "STORE_ISSUE" => CancelReason.StoreIssue,
            "TOO_BUSY" => CancelReason.TooBusy,
            "REQUEST_NOT_APPLICABLE" => CancelReason.RequestNotApplicable,
            "CUSTOMER_CONTACT" => CancelReason.CustomerContact,
            // CUSTOMER_REQUEST도 고객 연락 사유로 매핑한다.
            "CUSTOMER_REQUEST" => CancelReason.CustomerContact,
            // 접수 시간 초과 및 그 외 알려진 코드는 매장 원인(StoreIssue)으로 귀속한다.
            "ACCEPTANCE_TIMEOUT" => CancelReason.StoreIssue,
            "WRONG_MENU_OR_STORE_INFO" or "ETC" or "CS_ADMIN" => CancelReason.StoreIssue,
            _ => null,
        };
    }

    /// <summary>
    /// Unknown, empty or non-string statuses default to `PaymentCompleted`, so an unrecognized
    /// order appears as newly paid instead of failing.
    /// </summary>
    private static OrderStatus ParseOrderStatus(string status) => status switch
    {
        "PAYMENT_COMPLETED" => OrderStatus.PaymentCompleted,
        "ACCEPTED" => OrderStatus.Accepted,
        "PREPARATION_COMPLETED" => OrderStatus.PreparationCompleted,
        "PICKUP_COMPLETED" => OrderStatus.PickupCompleted,
        "CANCELED" => OrderStatus.Canceled,
        _ => OrderStatus.PaymentCompleted
    };

    /// <summary>
    /// 주문 요소가 접수 시간 초과로 자동 취소된 주문인지 판별한다.
    /// <c>order.status == "CANCELED"</c>이고 취소 사유 코드가 <c>ACCEPTANCE_TIMEOUT</c>일 때 true이며,
    /// 이때 주문번호를 돌려준다. <c>{"order":{...}}</c> 및 <c>data.order</c> 양쪽 형태를 지원한다.
    /// </summary>
    public static bool TryGetAcceptanceTimeoutCancel(JsonElement body, out string orderNumber)
    {
        // Set before any early return, so a false result always leaves `orderNumber` as "".
        orderNumber = "";
        if (!TryGetOrderElement(body, out var orderEl))
            return false;

        // Comparison is exact. A missing status reads as "" and fails the check.
        if (SafeGetString(orderEl, "status") != "CANCELED")
            return false;

        if (ExtractCancelReasonCode(orderEl) != "ACCEPTANCE_TIMEOUT")
            return false;

        orderNumber = SafeGetString(orderEl, "orderNumber");
        return true;
    }

    // --- helpers ---
    private static int SafeGetInt(JsonElement el, string prop)
    {
        // The default is returned both for a missing property and for a non-number kind, such as a
        // numeric string like "3", which gives 0.
        if (!el.TryGetProperty(prop, out var valEl))
            return 0;
        return valEl.ValueKind != JsonValueKind.Number ? 0 : valEl.GetInt32();
    }

    private static long SafeGetLong(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var valEl))
            return 0;
        return valEl.ValueKind != JsonValueKind.Number ? 0 : valEl.GetInt64();
    }

    private static decimal SafeGetDecimal(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var valEl))
            return 0m;
        return valEl.ValueKind != JsonValueKind.Number ? 0m : valEl.GetDecimal();
    }

    private static string SafeGetString(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var valEl))
            return "";
        // Non-string values come back as their JSON text. For example, a numeric `id` of 42
        // becomes "42", so ids and order numbers sent as numbers still parse.
        return valEl.ValueKind != JsonValueKind.String ? valEl.ToString() : valEl.GetString() ?? "";
    }

    private static string? SafeGetStringOrNull(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var valEl))
            return null;
        // Stricter than `SafeGetString`: only a JSON string yields text, and a number, object or
        // null all give null.
        return valEl.ValueKind == JsonValueKind.Null
            ? null
            : (valEl.ValueKind != JsonValueKind.String ? null : valEl.GetString());
    }

    private static int? SafeGetNullableInt(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var valEl))
            return null;
        if (valEl.ValueKind == JsonValueKind.Null || valEl.ValueKind != JsonValueKind.Number)
            return null;
        return valEl.GetInt32();
    }

    private static bool SafeGetBool(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var valEl))
            return false;
        // Strings are parsed with `bool.TryParse`, which ignores case, so "True" gives true.
        // "yes", "1", numbers and null give false.
        return valEl.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(valEl.GetString(), out var result) && result,
            _ => false
        };
    }

    /// <summary>
    /// 분담주체 문자열을 <see cref="DiscountCreatedBy"/>로 분류한다.
    /// <c>PLATFORM</c>/<c>BRAND</c> 접두사는 각각 Platform/Brand, 그 외(빈 값 포함)는 Store.
    /// </summary>
    private static DiscountCreatedBy ParseCreatedBy(string? raw)
    {
        // Prefix matching ignores case. "platform" and "PLATFORM_X" both give Platform, "brand"
        // gives Brand, and null, "", "STORE" or any other text gives Store.
        if (string.IsNullOrEmpty(raw))
            return DiscountCreatedBy.Store;
        // Platform is tested first, so a value that could match both prefixes is not possible
        // here, but the order sets which one wins if the prefixes are ever changed.
        if (raw.StartsWith("PLATFORM", StringComparison.OrdinalIgnoreCase))
            return DiscountCreatedBy.Platform;
        if (raw.StartsWith("BRAND", StringComparison.OrdinalIgnoreCase))
            return DiscountCreatedBy.Brand;
        return DiscountCreatedBy.Store;
    }
}
