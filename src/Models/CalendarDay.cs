namespace welretec.Models;

/// <summary>
/// 캘린더 그리드의 한 칸. 날짜 상태 플래그(구간 포함/시작/종료, 비활성, 오늘, 요일)를 보유하고,
/// 배경·글씨 색 노출 여부는 그 플래그의 순수 파생 프로퍼티로 제공한다.
/// </summary>
public class CalendarDay
{
    /// <summary>빈 칸이면 0.</summary>
    public int Day { get; set; }

    public DateTime Date { get; set; }

    /// <summary>빈 칸 여부(Day == 0).</summary>
    public bool IsEmpty => Day == 0;

    public bool IsToday { get; set; }

    public bool IsDisabled { get; set; }

    public bool IsRangeStart { get; set; }

    public bool IsRangeEnd { get; set; }

    /// <summary>선택 구간(첫날~마지막 날) 내부 여부.</summary>
    public bool IsInRange { get; set; }

    /// <summary>첫날 == 마지막 날로 구간이 한 점인 경우.</summary>
    public bool IsSinglePoint { get; set; }

    public bool IsSunday { get; set; }

    public bool IsSaturday { get; set; }

    /// <summary>시작일 또는 종료일(둥근 배경 + 흰 글씨)인지.</summary>
    public bool IsEndpoint => IsRangeStart || IsRangeEnd;

    /// <summary>
    /// For a range 3–5, day 3 draws only the right half of the band, day 4 both halves, day 5 only
    /// the left; a single-point range draws none.
    /// </summary>
    public bool ShowLeftBg => IsInRange && !IsRangeStart && !IsSinglePoint;

    public bool ShowRightBg => IsInRange && !IsRangeEnd && !IsSinglePoint;

    /// <summary>
    /// Endpoints always get white text; otherwise disabled wins over weekend colors, so with at
    /// most one weekend flag set exactly one text flag is true.
    /// </summary>
    public bool ShowWhiteText => IsEndpoint;

    public bool ShowRedText => IsSunday && !IsEndpoint && !IsDisabled;

    public bool ShowBlueText => IsSaturday && !IsEndpoint && !IsDisabled;

    public bool ShowDisabledText => IsDisabled && !IsEndpoint;

    public bool ShowNormalText => !IsEndpoint && !IsSunday && !IsSaturday && !IsDisabled;

    /// <summary>화면 표시용 날짜 문자열. 빈 칸이면 "".</summary>
    public string DayText => Day == 0 ? "" : Day.ToString();
}
