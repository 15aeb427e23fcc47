namespace welretec.Models;

/// <summary>
/// 영업 상태 정보의 UI 표현. 화면이 문구·색을 결정하지 않도록
/// 도메인 정보로부터 만든 (indicator, text, meta, action) 조합을 담아둔다.
/// </summary>
public class OperationStatusView
{
    public StatusIndicator Indicator { get; init; }

    /// <summary>좌측 라벨.</summary>
    public string Text { get; init; } = "";

    /// <summary>사유/시간/안내 메타. 비워두면 메타 행 자체 hidden.</summary>
    public string Meta { get; init; } = "";

    /// <summary>우측 CTA. <see cref="OperationStatusAction.None"/> 이면 액션 버튼 hidden.</summary>
    public OperationStatusAction Action { get; init; }

    /// <summary>조치 버튼 라벨. CTA 종류별로 매핑된 라벨이 들어간다.</summary>
    public string ActionLabel { get; init; } = "";

    /// <summary>도트는 경고 상태가 아닐 때 노출.</summary>
    public bool ShowDot => Indicator != StatusIndicator.Warning;

    /// <summary>경고 상태에서 좌측 경고 아이콘 노출.</summary>
    public bool ShowWarningIcon => Indicator == StatusIndicator.Warning;

    /// <summary>초록 도트 여부(영업중).</summary>
    public bool DotIsGreen => Indicator == StatusIndicator.GreenDot;

    public bool HasMeta => !string.IsNullOrEmpty(Meta);

    /// <summary>메타 글자 색상. 경고 상태는 danger, 그 외는 secondary.</summary>
    public bool MetaIsDanger => Indicator == StatusIndicator.Warning;

    public bool HasAction => Action != OperationStatusAction.None;

    /// <summary>조치 버튼 스타일 구분.
    /// true → outlined : 운영 제어/KYC/메뉴 관리 계열.</summary>
    public bool ActionIsOutlined => Action is
        OperationStatusAction.PauseOperation or
        OperationStatusAction.ResumeOperation or
        OperationStatusAction.ResumeOrderReception or
        OperationStatusAction.KycCertification or
        OperationStatusAction.MenuManagement;

    /// <summary>text-link 스타일 적용 여부.</summary>
    public bool ActionIsTextLink => Action == OperationStatusAction.ShowOperationHoursGuide;

    /// <summary>StoreOperationInfo DTO 로부터 OperationStatusView 를 빌드한다.</summary>
    public static OperationStatusView From(StoreOperationInfo info)
    {
        // Status is matched as exact, case-sensitive strings. Any unlisted value falls to the
        // default "확인 불가" view, which has a red dot, no meta and no action.
        switch (info.Status)
        {
            case "ACTIVE":
                // OperationStatus is read only when Status is ACTIVE. Other store statuses never
                // look at it.
                switch (info.OperationStatus)
                {
                    case "OPEN":
                        // 초록 도트 + 영업중 + 영업시간 + 임시 영업 중지.
                        return new OperationStatusView
                        {
                            Indicator = StatusIndicator.GreenDot,
                            Text = "영업중",
                            Meta = BuildHoursText(info),
                            Action = OperationStatusAction.PauseOperation,
                            ActionLabel = "임시 영업 중지",
                        };
                    // When Is24Hours is set, the hours text stays visible even while CLOSED.
                    // Otherwise HasBusinessHours picks which prompt is shown. Every CLOSED case
                    // keeps the hours-guide text link.
                    case "CLOSED":
                        // 영업 OFF. 영업시간 설정 안내로 이어지는 텍스트 링크를 노출한다.
                        return new OperationStatusView
                        {
                            Indicator = StatusIndicator.RedDot,
                            Text = "영업 OFF",
                            Meta = info.Is24Hours ? BuildHoursText(info) : info.HasBusinessHours ? "영업시간이 아니에요" : "영업시간 설정이 필요해요",
                            Action = OperationStatusAction.ShowOperationHoursGuide,
                            ActionLabel = "영업시간 설정",
                        };
                    // A null ManualClosureReasonLabel becomes an empty Meta, which hides the meta
                    // row. ActionLabel is empty only for NotAllowed. Both resume actions share the
                    // label "영업중으로 변경".
                    case "MANUALLY_CLOSED":
                        // 임시 영업 중지 해제 방식을 조치 버튼에 매핑:
                        //   NOT_ALLOWED         → 버튼 숨김
                        //   REQUIRES_POS_ONLINE → 주문 접수 켜기 (ResumeOrderReception)
                        //   그 외               → 영업중으로 변경 (ResumeOperation)
                        return new OperationStatusView
                        {
                            Indicator = StatusIndicator.RedDot,
                            Text = "임시 영업 중지",
                            Meta = info.ManualClosureReasonLabel ?? "",
                            Action = info.ManualClosureRelease switch
                            {
                                OwnerRelease.NotAllowed => OperationStatusAction.None,
                                OwnerRelease.RequiresPosOnline => OperationStatusAction.ResumeOrderReception,
                                _ => OperationStatusAction.ResumeOperation,
                            },
                            ActionLabel = info.ManualClosureRelease == OwnerRelease.NotAllowed ? "" : "영업중으로 변경",
                        };
                    default:
                        // An ACTIVE store with an unrecognised OperationStatus gets the same
                        // fallback as an unknown Status.
                        return new OperationStatusView { Indicator = StatusIndicator.RedDot, Text = "확인 불가" };
                }

            case "UNDER_INSPECTION":
                return new OperationStatusView
                {
                    Indicator = StatusIndicator.RedDot,
                    Text = "검수중",
                    Meta = "입점 검수가 진행 중이에요",
                };

            case "REJECTED":
                return new OperationStatusView
                {
                    Indicator = StatusIndicator.RedDot,
                    Text = "검수반려",
                };

            case "CREATED":
                return new OperationStatusView
                {
                    Indicator = StatusIndicator.RedDot,
                    Text = "입점신청서 제출 전",
                };

            case "INACTIVE":
                return BuildInactive(info);

            default:
                return new OperationStatusView { Indicator = StatusIndicator.RedDot, Text = "확인 불가" };
        }
    }

    /// <summary>
    /// BreakTimeText is appended without a separator, and a null value adds nothing. For example,
    /// "24시간" + " · 15:00~16:30" gives "24시간 · 15:00~16:30". If the store is not 24 hours and has
    /// no hours text, the result is "" even when a break time exists.
    /// </summary>
    private static string BuildHoursText(StoreOperationInfo info)
    {
        if (info.Is24Hours)
        {
            return "24시간" + info.BreakTimeText;
        }
        if (!string.IsNullOrEmpty(info.BusinessHoursText))
        {
            return info.BusinessHoursText + info.BreakTimeText;
        }
        return "";
    }

    private static OperationStatusView BuildInactive(StoreOperationInfo info)
    {
        var reasons = info.InactiveReasons;

        // 장기 미사용/관리자 사유(POS_LONG_ABSENCE / ETC_BY_ADMIN)가 있고
        // 보완 항목(KYC/판매 메뉴/가격 일치)이 없으면 → 입점철회.
        var hasRemovalReason = reasons.Any(r => r is "POS_LONG_ABSENCE" or "ETC_BY_ADMIN");
        // Removal wins only when no fixable reason is present. ["POS_LONG_ABSENCE"] gives 입점철회,
        // but ["POS_LONG_ABSENCE", "KYC_REQUIRED"] gives 영업정지 with the KYC meta.
        var hasExtraReason = reasons.Any(r => r is "KYC_REQUIRED" or "NO_ACTIVE_MENU" or "PRICE_MISMATCH");
        if (hasRemovalReason && !hasExtraReason)
        {
            return new OperationStatusView
            {
                Indicator = StatusIndicator.RedDot,
                Text = "입점철회",
            };
        }

        // 영업정지 + 사유 조합.
        var reasonKeys = string.Join(", ", reasons.Select(r => r switch
        {
            "KYC_REQUIRED" => "고객확인서(KYC) 작성 필요",
            "NO_ACTIVE_MENU" => "판매중인 메뉴 1개 이상 설정 필요",
            "PRICE_MISMATCH" => "매장과 동일 가격 적용 필요",
            _ => ""
        }).Where(s => !string.IsNullOrEmpty(s)));

        // Meta keeps the InactiveReasons order and drops codes it does not know. If no known code
        // remains, Meta is empty and the meta row is hidden. Only KYC_REQUIRED adds an action
        // button.
        if (reasons.Contains("KYC_REQUIRED"))
        {
            // KYC 가 필요하면 "KYC 인증" 조치 버튼을 노출한다.
            return new OperationStatusView
            {
                Indicator = StatusIndicator.Warning,
                Text = "영업정지",
                Meta = reasonKeys,
                Action = OperationStatusAction.KycCertification,
                ActionLabel = "KYC 인증",
            };
        }

        // An empty InactiveReasons list also ends here, as 영업정지 with no meta and no action.
        return new OperationStatusView
        {
            Indicator = StatusIndicator.Warning,
            Text = "영업정지",
            Meta = reasonKeys,
        };
    }
}
