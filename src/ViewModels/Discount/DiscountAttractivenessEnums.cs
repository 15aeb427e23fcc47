namespace welretec.ViewModels.Discount;

/// <summary>할인 매력도 등급. 화면 쪽 이름(Medium/Low)은 같은 값의 별칭이다.</summary>
public enum DiscountAttractivenessGrade
{
    High,
    Normal,
    Poor,
    Medium = Normal,
    Low = Poor
}

/// <summary>최소주문금액 기준으로 할인이 닿는 메뉴 범위.</summary>
public enum DiscountReach
{
    Strong,
    Partial,
    Poor
}

/// <summary>매력도를 올리기 위한 제안.</summary>
public enum DiscountAttractivenessNudge
{
    None,
    LowerMinimumOrderAmount,
    RaiseDiscountRate,
    RaiseDiscountAmount
}
