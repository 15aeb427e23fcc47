/*
 * Builds the display text for the discount screens. Won and Percent format numbers,
 * FormatDiscountLabel picks one of them by discount method, and BarWidthFor scales a value against
 * a baseline to a bar width. BuildBrandPromotionCopy and BrandPromotionTitle both build their
 * labels through FormatDiscountLabel. The members hold no state that changes, and the card's
 * default period labels come from ComparisonWindowDays.
 */
using System;
using welretec.Models;

namespace welretec.ViewModels.Discount;

/// <summary>Presentation copy for the discount screens.</summary>
public static class DiscountCopy
{
    public const string GeneralSalesMultiple = "1.8";
    public const string GeneralBannerLabel = "우리 동네 가게 분석";
    public const string GeneralBannerLine1 = "할인 등록한 매장은";
    public static readonly string GeneralBannerLine2 =
        "매출이 " + GeneralSalesMultiple + "배 더 높아요";
    public const int ComparisonWindowDays = 7;
    public const int BarMinWidth = 6;
    public const string BrandPromotionOngoingText =
        "본사 프로모션이 진행 중이에요. 종료 후에는 직접 설정한 할인으로 자동 변경돼요.";

    public static string Won(double value) => $"{Math.Round(value):N0}원";

    /// <summary>
    /// Takes a fraction, so 0.05 gives "5%"; Math.Round's default rounds a midpoint to the even
    /// neighbour.
    /// </summary>
    public static string Percent(double fraction) =>
        $"{Math.Round(fraction * 100.0)}%";

    public static string FormatDiscountLabel(DiscountMethod method, double value)
    {
        // Any method other than Flat treats value as a fraction.
        return method == DiscountMethod.Flat
            ? $"{Won(value)} 할인"
            : Percent(value) + " 할인";
    }

    public static int BarWidthFor(long value, long baseline, int maxWidth)
    {
        // A non-positive baseline or value returns the minimum width, which also avoids dividing
        // by zero.
        if (baseline <= 0 || value <= 0) return BarMinWidth;
        // With maxWidth 120 and baseline 200, value 50 gives 30, value 400 gives 240 and is capped
        // to 120, and value 1 rounds to 1 and is raised to 6.
        var scaled = (int)Math.Round(maxWidth * (double)value / baseline);
        return Math.Max(BarMinWidth, Math.Min(maxWidth, scaled));
    }

    /// <summary>
    /// This is negative when revenue after the promotion is higher.
    /// </summary>
    public static long BrandPromotionGain(BrandPromotionPerformance p) =>
        p.DuringRevenue - p.AfterRevenue;

    public static bool HasBrandPromotionGain(BrandPromotionPerformance p) =>
        p is { AfterPeriodEnded: true } && BrandPromotionGain(p) > 0;

    public static BrandPromotionCardCopy BuildBrandPromotionCopy(
        BrandPromotionPerformance p)
    {
        var previewLabel = FormatDiscountLabel(p.Method, p.Value);
        // A missing minimum order is treated as 0, so the card shows the no-minimum condition
        // text.
        var minOrder = p.MinimumOrderAmount ?? 0;
        return new BrandPromotionCardCopy
        {
            Title = $"{previewLabel} 전/후 매출",
            DuringValue = $"{p.DuringRevenue:N0}원",
            AfterValue = $"{p.AfterRevenue:N0}원",
            DiscountLabel = previewLabel,
            ConditionLabel = minOrder > 0
                ? $"{minOrder:N0}원 이상"
                : "최소 주문 금액 없음",
        };
    }

    /// <summary>Title such as [5% 할인] / [5,000원 할인].</summary>
    public static string BrandPromotionTitle(BrandPromotionParticipation b)
    {
        // Both Value and Method must be set; otherwise a generic bracketed label is returned.
        if (!b.Value.HasValue || !b.Method.HasValue)
            return "[할인]";
        return $"[{FormatDiscountLabel(b.Method.Value, b.Value.Value)}]";
    }

    public static string BrandPromotionText(BrandPromotionParticipation b) =>
        b.IsParticipating
            ? BrandPromotionOngoingText
            : "본사 프로모션이 진행 중이에요. 참여하려면 모바일에서 " +
              "[브랜드/개별 운영 > 참여]로 변경해주세요.";

    /// <summary>
    /// BuildBrandPromotionCopy leaves DuringLabel, AfterLabel and CtaLabel at these defaults.
    /// </summary>
    public sealed class BrandPromotionCardCopy
    {
        public string Title { get; init; } = "";
        public string DuringLabel { get; init; } =
            $"프로모션 {ComparisonWindowDays}일";
        public string DuringValue { get; init; } = "";
        public string AfterLabel { get; init; } =
            $"할인이후 {ComparisonWindowDays}일";
        public string AfterValue { get; init; } = "";
        public string DiscountLabel { get; init; } = "";
        public string ConditionLabel { get; init; } = "";
        public string CtaLabel { get; init; } = "바로 설정하기";
    }
}
