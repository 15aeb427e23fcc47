namespace welretec.Models;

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
