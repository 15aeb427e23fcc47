namespace welretec.Models;

/// <summary>
/// 즉시할인 성과(StoreDiscountPerformanceResponse 대응).
/// </summary>
public class StoreDiscountPerformance
{
    /// <summary>브랜드 프로모션 성과가 없으면 null.</summary>
    public BrandPromotionPerformance? BrandPromotion { get; set; }
}

/// <summary>
/// 참여 중인 브랜드 할인 하나의 기간과 기간 중/이후 매장 성과.
/// </summary>
public class BrandPromotionPerformance
{
    public string DiscountName { get; set; } = "";
    public DiscountMethod Method { get; set; } = DiscountMethod.Fixed;
    public double Value { get; set; }
    public long? MinimumOrderAmount { get; set; }
    /// <summary>
    /// Dates are default(DateTimeOffset) when missing or unparseable, and counts and revenue are 0
    /// when missing, so an absent value looks the same as a real zero.
    /// </summary>
    public DateTimeOffset StartAt { get; set; }
    public DateTimeOffset EndAt { get; set; }
    public int DuringOrderCount { get; set; }
    public int DuringCustomerCount { get; set; }
    public long DuringRevenue { get; set; }
    public int PromotionOrderCount { get; set; }
    public DateTimeOffset AfterStartAt { get; set; }
    public DateTimeOffset AfterEndAt { get; set; }
    public bool AfterPeriodEnded { get; set; }
    public int AfterOrderCount { get; set; }
    public long AfterRevenue { get; set; }
}
