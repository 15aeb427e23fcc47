namespace welretec.Models;

/// <summary>
/// 브랜드 할인 참여 상태.
/// </summary>
public class BrandPromotionParticipation
{
    public bool IsParticipating { get; set; }

    public bool IsBrandPromotionActive { get; set; }

    /// <summary>
    /// null when the server omits the field; the booleans above are false unless the JSON holds
    /// true.
    /// </summary>
    public DiscountMethod? Method { get; set; }

    public double? Value { get; set; }
}
