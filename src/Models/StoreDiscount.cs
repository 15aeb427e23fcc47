/*
 * Models store instant discounts. StoreDiscount is a saved discount as read back from the server,
 * and StoreDiscountRequest carries the same three inputs for create and update.
 * DiscountSupportPreview, with an optional DiscountRaiseNudge, holds the server's split of a
 * proposed discount between owner and platform.
 */
namespace welretec.Models;

/// <summary>
/// 매장 즉시할인 1건.
/// </summary>
public class StoreDiscount
{
    public string Id { get; set; } = "";
    public DiscountMethod Method { get; set; } = DiscountMethod.Fixed;
    public double Value { get; set; }
    /// <summary>
    /// Null means no minimum-order condition applies.
    /// </summary>
    public long? MinimumOrderAmount { get; set; }
    /// <summary>
    /// Defaults to editable; the API parser clears it only when the server sends a literal false.
    /// </summary>
    public bool IsEditable { get; set; } = true;
    public string? NotEditableReason { get; set; }
}

public class StoreDiscountRequest
{
    public DiscountMethod Method { get; set; } = DiscountMethod.Fixed;
    public double Value { get; set; }
    public long? MinimumOrderAmount { get; set; }
}

/// <summary>입력값에 대한 지원 분배 미리보기.</summary>
public class DiscountSupportPreview
{
    public DiscountMethod Method { get; set; } = DiscountMethod.Fixed;
    public double OwnerDiscountValue { get; set; }
    public double PlatformSupportValue { get; set; }
    public double TotalCustomerDiscountValue { get; set; }
    public int RemainingSupportCount { get; set; }
    public bool MaxAmountCapped { get; set; }
    public bool IsRate { get; set; }
    public DiscountRaiseNudge? RaiseNudge { get; set; }
}

public class DiscountRaiseNudge
{
    public long SuggestedDiscountValue { get; set; }
    public long SuggestedTotalCustomerDiscount { get; set; }
}
