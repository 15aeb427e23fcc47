namespace welretec.Models;

/// <summary>
/// 매장 할인 정보.
/// </summary>
public class StoreDiscount
{
    public string Id { get; set; } = "";
    /// <summary>
    /// This value is interpreted according to Method.
    /// </summary>
    public double Value { get; set; }
    public DiscountMethod Method { get; set; } = DiscountMethod.Fixed;
    public long? MinimumOrderAmount { get; set; }
    /// <summary>
    /// It defaults to true, so a discount stays editable unless it is explicitly marked otherwise.
    /// </summary>
    public bool IsEditable { get; set; } = true;   // canBeEdited 기본값 true
    public string? NotEditableReason { get; set; }  // 서버가 보낸 원문 그대로
}

/// <summary>점주부담 프로모션 등록/수정 요청</summary>
public class StoreDiscountRequest
{
    public DiscountMethod Method { get; set; } = DiscountMethod.Fixed;
    public double Value { get; set; }
    public long? MinimumOrderAmount { get; set; }
}

/// <summary>점주부담 프로모션 실적</summary>
public class StoreDiscountPerformance
{
    public BrandPromotionPerformance? BrandPromotion { get; set; }
}

/// <summary>브랜드 프로모션 실적</summary>
public class BrandPromotionPerformance
{
    public string DiscountName { get; set; } = "";
    public DiscountMethod Method { get; set; } = DiscountMethod.Fixed;
    public double Value { get; set; }
    public long? MinimumOrderAmount { get; set; }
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

/// <summary>진행 중 브랜드 프로모션 참여 상태</summary>
public class BrandPromotionParticipation
{
    public bool IsParticipating { get; set; }
    public bool IsBrandPromotionActive { get; set; }
    public DiscountMethod? Method { get; set; }
    public double? Value { get; set; }
}

/// <summary>
/// 점주부담 프로모션 지원 미리보기.
/// </summary>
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

/// <summary>할인 상향 제안</summary>
public class DiscountRaiseNudge
{
    public long SuggestedDiscountValue { get; set; }
    public long SuggestedTotalCustomerDiscount { get; set; }
}

/// <summary>
/// 매장 영업 정보(상태·운영시간·KYC·검수반려 사유 종합).
/// </summary>
public class StoreOperationInfo
{
    /// <summary>
    /// OperationStatusView.From compares this value as an exact string. Unlisted values show "확인
    /// 불가".
    /// </summary>
    public string Status { get; set; } = "";              // StoreStatus: CREATED/ACTIVE/UNDER_INSPECTION/REJECTED/INACTIVE
    public string MenuBoardType { get; set; } = "";          // "BRAND"면 브랜드 메뉴판
    /// <summary>
    /// This is ignored unless Status is ACTIVE.
    /// </summary>
    public string OperationStatus { get; set; } = "";        // ACTIVE 매장만: OPEN/CLOSED/MANUALLY_CLOSED
    public string? ManualClosureReasonLabel { get; set; }    // MANUALLY_CLOSED 서버 생성 안내문
    /// <summary>
    /// The default Direct maps to the ResumeOperation action in the status view.
    /// </summary>
    public OwnerRelease ManualClosureRelease { get; set; } = OwnerRelease.Direct;
    public string? BusinessHoursText { get; set; }           // 영업시간 한 줄 요약. 비어 있으면 미설정
    public bool Is24Hours { get; set; }
    /// <summary>
    /// This is appended straight after the hours text, so it must carry its own leading separator.
    /// </summary>
    public string? BreakTimeText { get; set; }               // 공백 포함(" · 15:00~16:30"), 없으면 비어 있음
    public bool HasBusinessHours { get; set; }
    /// <summary>
    /// The status view drops unknown codes from its meta. POS_LONG_ABSENCE or ETC_BY_ADMIN alone
    /// means removal.
    /// </summary>
    public List<string> InactiveReasons { get; set; } = new(); // 영문 사유 코드
    public int? KycRemainingDays { get; set; }
    public List<string> RejectReasons { get; set; } = new();

    /// <summary>
    /// 브랜드 메뉴판 사용(MenuBoardType = BRAND) 여부.
    /// </summary>
    public bool IsBrandMenuBoard => MenuBoardType == "BRAND";
}
