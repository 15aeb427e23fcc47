/*
 * Tests the pure discount rules. DiscountAttractiveness derives price stats from menus, grades a
 * discount with one nudge and suggests defaults. DiscountCopy builds labels, bar widths and brand
 * promotion copy. No server or UI is involved, and expected copy is compared as literal text, so a
 * change in wording means changing these strings.
 */
using welretec.Models;
using welretec.ViewModels.Discount;

namespace welretec.Tests.Discount;

/// <summary>The attractiveness hint (DiscountAttractiveness) and the discount copy (DiscountCopy).</summary>
public class DiscountRulesTests
{
    /// <summary>
    /// Median 6,500 and max 12,000 are the same figures the stats test derives from open menus.
    /// </summary>
    private static readonly MenuPriceStats Stats = new() { Median = 6500, Max = 12000 };

    [Fact]
    public void Price_stats_take_open_menus_from_1000_won_and_none_give_null()
    {
        // Only open menus from 1,000 won count. 3,000, 5,000, 8,000 and 12,000 give a median of
        // (5,000 + 8,000) / 2 = 6,500 and a max of 12,000. The sold-out 20,000, closed 30,000 and
        // 900 won menus are left out.
        var menus = new[]
        {
            Menu(3000), Menu(5000), Menu(8000), Menu(12000),
            Menu(20000, MenuStatus.SoldOut), Menu(30000, MenuStatus.Close), Menu(900),
        };
        var stats = DiscountAttractiveness.MenuPriceStats(menus);
        Assert.Equal((6500d, 12000L), (stats.Median, stats.Max));
        Assert.Null(DiscountAttractiveness.MenuPriceStats([Menu(900), Menu(5000, MenuStatus.SoldOut)]));
    }

    /// <summary>
    /// The suggested minimum of 6,000 is the median 6,500 floored to the thousand. In the amount
    /// case, 10% of 6,500 is 650, which is stepped up to 1,000.
    /// </summary>
    [Theory]
    // Minimum at or below the median and a 10% benefit: high, no nudge.
    [InlineData(DiscountMethod.Rate, 10, 0, DiscountAttractivenessGrade.High, DiscountAttractivenessNudge.None,
        DiscountAttractiveness.HighGradeMessage)]
    // Minimum above the median: reach first, even at 20%.
    [InlineData(DiscountMethod.Rate, 20, 10000, DiscountAttractivenessGrade.Medium,
        DiscountAttractivenessNudge.LowerMinimumOrderAmount, "최소 주문 금액을 6,000원까지 낮추면 매력적인 할인으로 보여요.")]
    // Minimum above every menu: poor.
    [InlineData(DiscountMethod.Rate, 20, 13000, DiscountAttractivenessGrade.Low,
        DiscountAttractivenessNudge.LowerMinimumOrderAmount, "최소 주문 금액을 6,000원까지 낮추면 매력적인 할인으로 보여요.")]
    // Good reach, 5% rate: normal, raise the rate.
    [InlineData(DiscountMethod.Rate, 5, 0, DiscountAttractivenessGrade.Medium,
        DiscountAttractivenessNudge.RaiseDiscountRate, "할인율이 낮아요. 10% 이상으로 높여보세요.")]
    // Good reach, 300원 on a 6,500원 basket (under 5%): poor, raise the amount to 10% of the basket, stepped up.
    [InlineData(DiscountMethod.Amount, 300, 0, DiscountAttractivenessGrade.Low,
        DiscountAttractivenessNudge.RaiseDiscountAmount, "할인 금액이 낮아요. 1,000원 이상으로 높여보세요.")]
    public void Diagnose_grades_and_gives_one_nudge(DiscountMethod method, long value, long minimum,
        DiscountAttractivenessGrade grade, DiscountAttractivenessNudge nudge, string message)
    {
        // Rate values here are whole percents (5, 10, 20), while the label and brand promotion
        // tests pass rates as fractions such as 0.05.
        var result = DiscountAttractiveness.Diagnose(method, value, minimum, Stats);
        Assert.Equal((grade, nudge, message), (result.Grade, result.Nudge, result.Message));
    }

    [Fact]
    public void Defaults_suggest_the_median_floored_as_minimum_capped_at_30000_and_10_percent_of_the_basket()
    {
        // Median 23,500 floors to a 23,000 minimum, and 10% of it, 2,350, steps up to 3,000.
        // Median 40,000 caps the minimum at 30,000, but the amount is still 10% of the median,
        // 4,000.
        var d = DiscountAttractiveness.Defaults(new MenuPriceStats { Median = 23500, Max = 30000 });
        Assert.Equal((23000L, 3000L, 10), (d.MinimumOrderAmount, d.Amount, d.RatePercent));
        var high = DiscountAttractiveness.Defaults(new MenuPriceStats { Median = 40000, Max = 50000 });
        Assert.Equal((30000L, 4000L), (high.MinimumOrderAmount, high.Amount));
        Assert.Null(DiscountAttractiveness.Defaults(null!));
    }

    [Fact]
    public void Labels_show_amounts_in_won_and_rates_in_percent()
    {
        Assert.Equal("3,000원 할인", DiscountCopy.FormatDiscountLabel(DiscountMethod.Amount, 3000));
        Assert.Equal("5% 할인", DiscountCopy.FormatDiscountLabel(DiscountMethod.Rate, 0.05));
    }

    [Fact]
    public void Bars_scale_on_the_baseline_between_6_and_the_max()
    {
        // With baseline 100 and max 200, 50 gives 100 and 150 stops at the 200 ceiling. A very
        // small ratio or a zero baseline gives BarMinWidth.
        Assert.Equal(100, DiscountCopy.BarWidthFor(50, 100, 200));
        Assert.Equal(200, DiscountCopy.BarWidthFor(150, 100, 200));
        Assert.Equal(DiscountCopy.BarMinWidth, DiscountCopy.BarWidthFor(1, 1000, 200));
        Assert.Equal(DiscountCopy.BarMinWidth, DiscountCopy.BarWidthFor(50, 0, 200));
    }

    [Fact]
    public void Brand_promotion_card_needs_an_ended_after_period_with_lower_revenue()
    {
        // The gain card needs both an ended after period and during revenue above after revenue.
        // Rate 0.1 reads as 10%, and the 10,000 minimum becomes its condition label.
        var p = new BrandPromotionPerformance
        {
            Method = DiscountMethod.Rate, Value = 0.1, MinimumOrderAmount = 10000,
            DuringRevenue = 1_254_000, AfterRevenue = 798_000, AfterPeriodEnded = true,
        };
        Assert.True(DiscountCopy.HasBrandPromotionGain(p));
        Assert.False(DiscountCopy.HasBrandPromotionGain(new BrandPromotionPerformance
            { DuringRevenue = 1_254_000, AfterRevenue = 798_000, AfterPeriodEnded = false }));
        Assert.False(DiscountCopy.HasBrandPromotionGain(new BrandPromotionPerformance
            { DuringRevenue = 500_000, AfterRevenue = 798_000, AfterPeriodEnded = true }));

        var copy = DiscountCopy.BuildBrandPromotionCopy(p);
        Assert.Equal(("10% 할인 전/후 매출", "1,254,000원", "798,000원", "10,000원 이상"),
            (copy.Title, copy.DuringValue, copy.AfterValue, copy.ConditionLabel));
        // Without a minimum order amount, the condition label says there is none.
        Assert.Equal("최소 주문 금액 없음",
            DiscountCopy.BuildBrandPromotionCopy(new BrandPromotionPerformance { Value = 3000 }).ConditionLabel);
    }

    [Fact]
    public void Brand_promotion_callout_names_the_discount_and_tells_non_participants_how_to_join()
    {
        Assert.Equal("[5,000원 할인]", DiscountCopy.BrandPromotionTitle(new BrandPromotionParticipation
            { Method = DiscountMethod.Amount, Value = 5000 }));
        // With no method or value, the title falls back to the bare discount word in brackets.
        // Non-participants get text naming where to join.
        Assert.Equal("[할인]", DiscountCopy.BrandPromotionTitle(new BrandPromotionParticipation()));
        Assert.Equal(DiscountCopy.BrandPromotionOngoingText,
            DiscountCopy.BrandPromotionText(new BrandPromotionParticipation { IsParticipating = true }));
        Assert.Contains("[브랜드/개별 운영 > 참여]",
            DiscountCopy.BrandPromotionText(new BrandPromotionParticipation { IsParticipating = false }));
    }

    private static Menu Menu(int price, MenuStatus status = MenuStatus.Open) => new() { Price = price, Status = status };
}
