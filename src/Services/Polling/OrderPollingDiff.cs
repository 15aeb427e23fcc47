using System.Collections.Generic;
using System.Text.Json;
using welretec.Models;

namespace welretec.Services.Polling;

public sealed class PolledOrder
{
    public PolledOrder(Order order, JsonElement orderPayload)
    {
        Order = order;
        OrderPayload = orderPayload;
    }

    public Order Order { get; }
    public JsonElement OrderPayload { get; }
}

public static class OrderPollingDiff
{
    public sealed class Result
    {
        public List<PolledOrder> NewOrders { get; } = new();
        public List<PolledOrder> StatusChanges { get; } = new();
        public List<string> DisappearedIds { get; } = new();
        /// <summary>
        /// Order ids that are present in the incoming list but have NO entry in
        /// <c>lastStatusById</c> and are not new pending orders. The diff cannot
        /// tell whether their status moved, so they are left to a full refresh
        /// instead of being reported as new orders.
        /// </summary>
        public List<string> RefreshOnlyIds { get; } = new();
    }

    public static Result Compute(
        IReadOnlyDictionary<string, OrderStatus> lastStatusById,
        ISet<string> injectedNewOrderIds,
        IReadOnlyList<PolledOrder> current)
    {
        var result = new Result();
        var currentIds = new HashSet<string>();

        foreach (var item in current)
        {
            var order = item.Order;
            var id = order.Id;
            // Orders without an id are dropped from every list.
            if (string.IsNullOrEmpty(id)) continue;
            currentIds.Add(id);

            // A pending new order is reported once; the set records the ids
            // already reported.
            if (IsPendingNewOrder(item))
            {
                // Add mutates the caller's set and returns false for an id it already holds.
                // Reusing the same set across polls is what keeps a pending order from being
                // reported twice.
                if (injectedNewOrderIds.Add(id))
                {
                    result.NewOrders.Add(item);
                }
                continue;
            }

            if (!lastStatusById.TryGetValue(id, out var lastStatus))
            {
                result.RefreshOnlyIds.Add(id);
                continue;
            }

            if (lastStatus != order.Status)
            {
                result.StatusChanges.Add(item);
            }
        }

        // An id counts as disappeared when it is tracked in lastStatusById but absent from
        // current. Pending orders in current still count as present.
        foreach (var known in lastStatusById)
        {
            if (!currentIds.Contains(known.Key))
            {
                result.DisappearedIds.Add(known.Key);
            }
        }

        return result;
    }

    private static bool IsPendingNewOrder(PolledOrder item)
    {
        // Non-pending orders never count as new. The payload status must equal "PAYMENT_COMPLETED"
        // exactly (ordinal, case-sensitive). A missing or non-string status, or a non-object
        // payload, counts as new.
        if (item.Order.Status != OrderStatus.PENDING) return false;
        if (item.OrderPayload.ValueKind != JsonValueKind.Object) return true;
        if (!item.OrderPayload.TryGetProperty("status", out var status) ||
            status.ValueKind != JsonValueKind.String)
        {
            return true;
        }
        return status.GetString() == "PAYMENT_COMPLETED";
    }
}
