using System;
using System.Collections.Generic;
using System.Linq;
using welretec.Models;

namespace welretec.ViewModels.Discount
{
    // A store's available menu prices (available menus at the floor or above).
    public sealed class MenuPriceStats
    {
        /// <summary>
        /// Fractional for an even count, being the mean of the two middle prices.
        /// </summary>
        public double Median { get; init; }

        /// <summary>
        /// The highest price a single menu reaches; Diagnose treats a minimum order above it as
        /// Poor reach.
        /// </summary>
        public long Max { get; init; }
    }

    // Judges how attractive a takeaway discount looks to a customer.
    public sealed class DiscountAttractivenessResult
    {
        public DiscountAttractivenessGrade Grade { get; init; }

        // The tier the minimum order puts ordinary customers in
        public DiscountReach Reach { get; init; }

        // Discount value estimated against the basket size
        public double BenefitRate { get; init; }

        // The message shown in the UI
        public string Message { get; init; } = "";

        // The fix suggested for a discount judged to be only normal or poor
        public DiscountAttractivenessNudge Nudge { get; init; }
    }

    // Default draft of what a fix action fills in.
    public sealed class AttractiveDiscountDefaults
    {
        public long MinimumOrderAmount { get; init; }

        // Discount amount
        public long Amount { get; init; }

        // Discount percentage
        public int RatePercent { get; init; }
    }

    public static class DiscountAttractiveness
    {
        // Menus below this price count as noise
        public const int MenuPriceFloor = 1000;

        // Benefit rates for the two standards
        public const double BenefitRateHigh = 0.1;
        public const double BenefitRateLow = 0.05;

        // Input steps of the 사장님 할인금액 field and the ceiling of the nudge suggestion
        public const long DiscountAmountStep = 1000L;
        public const long DiscountAmountMax = 15000L;

        // Ceiling of the suggested minimum order amount
        public const long MinimumOrderAmountMax = 30000L;

        // Default values of the nudge
        public const int DefaultDiscountRatePercent = 10;

        public const string HighGradeMessage = "잘 설정했어요! 사장님 매장의 포장할인을 매력적으로 느껴요";

        /// <summary>
        /// Returns null when no available menu is priced at or above MenuPriceFloor. Example:
        /// 3,000, 5,000, 8,000 and 12,000 give Median 6,500 and Max 12,000.
        /// </summary>
        public static MenuPriceStats MenuPriceStats(IEnumerable<Menu> menus)
        {
            var prices = menus
                .Where(m => m.Status == MenuStatus.Available && m.Price >= MenuPriceFloor)
                .Select(m => m.Price)
                .OrderBy(p => p)
                .ToList();
            if (prices.Count == 0) return null;

            var middle = prices.Count / 2;
            var median = prices.Count % 2 == 1
                ? prices[middle]
                : (prices[middle - 1] + prices[middle]) / 2.0;
            return new MenuPriceStats { Median = median, Max = prices[^1] };
        }

        public static DiscountAttractivenessResult Diagnose(
            DiscountMethod method,
            long discountValue,
            long minimumOrderAmount,
            MenuPriceStats stats)
        {
            // Requires non-null stats. A minimum at or below the median is Strong, at or below the
            // max is Partial, and above every menu price is Poor.
            var reach = minimumOrderAmount <= stats.Median
                ? DiscountReach.Strong
                : minimumOrderAmount <= stats.Max
                    ? DiscountReach.Partial
                    : DiscountReach.Poor;

            // Flat rate: itself. Flat amount: used against the basket of a median menu.
            var basket = Math.Max(minimumOrderAmount, stats.Median);
            // Rate values are percentages. Amounts are divided by the larger of the minimum and
            // the median: median 8,000, minimum 10,000 and 1,000원 off give 0.1.
            var benefitRate = method == DiscountMethod.Rate
                ? discountValue / 100.0
                : basket > 0 ? discountValue / basket : 0;

            // Poor reach or a rate under 0.05 is Poor. High needs both Strong reach and at least
            // 0.1, so Partial reach at 0.2 is still Normal.
            var grade = reach == DiscountReach.Poor || benefitRate < BenefitRateLow
                ? DiscountAttractivenessGrade.Poor
                : reach == DiscountReach.Strong && benefitRate >= BenefitRateHigh
                    ? DiscountAttractivenessGrade.High
                    : DiscountAttractivenessGrade.Normal;

            if (grade == DiscountAttractivenessGrade.High)
                return new DiscountAttractivenessResult
                {
                    Grade = grade,
                    Reach = reach,
                    BenefitRate = benefitRate,
                    Message = HighGradeMessage,
                    Nudge = DiscountAttractivenessNudge.None
                };

            // A reach problem is reported before a low rate, so only one nudge is given at a time.
            if (reach != DiscountReach.Strong)
                return new DiscountAttractivenessResult
                {
                    Grade = grade,
                    Reach = reach,
                    BenefitRate = benefitRate,
                    Message = $"최소 주문 금액을 {RecommendedMinimumOrderAmount(stats):N0}원까지 낮추면 매력적인 할인으로 보여요.",
                    Nudge = DiscountAttractivenessNudge.LowerMinimumOrderAmount
                };

            // From here on reach is Strong and the grade is Normal or Poor because of the rate.
            if (method == DiscountMethod.Rate)
                return new DiscountAttractivenessResult
                {
                    Grade = grade,
                    Reach = reach,
                    BenefitRate = benefitRate,
                    Message = $"할인율이 낮아요. {Math.Round(BenefitRateHigh * 100)}% 이상으로 높여보세요.",
                    Nudge = DiscountAttractivenessNudge.RaiseDiscountRate
                };

            return new DiscountAttractivenessResult
            {
                Grade = grade,
                Reach = reach,
                BenefitRate = benefitRate,
                Message = $"할인 금액이 낮아요. {RecommendedDiscountAmount(basket):N0}원 이상으로 높여보세요.",
                Nudge = DiscountAttractivenessNudge.RaiseDiscountAmount
            };
        }

        // The 사장님 할인금액 that reaches the flat amount the high standard demands on the basket.
        // Rounded up to the input step.
        public static long RecommendedDiscountAmount(double basket) =>
            Math.Min(
                Math.Max((long)Math.Ceiling(basket * BenefitRateHigh / DiscountAmountStep) * DiscountAmountStep,
                    DiscountAmountStep),
                DiscountAmountMax);

        // 최소 주문 금액 at the median price rounded down to the input step (at least 1,000원).
        public static long RecommendedMinimumOrderAmount(MenuPriceStats stats) =>
            Math.Min(
                Math.Max((long)Math.Floor(stats.Median / DiscountAmountStep) * DiscountAmountStep,
                    DiscountAmountStep),
                MinimumOrderAmountMax);

        // Default draft of the fix. The amount is based on the larger value of the
        // minimum order amount and the median price.
        public static AttractiveDiscountDefaults Defaults(MenuPriceStats stats)
        {
            // No qualifying menu means no draft.
            if (stats == null) return null;

            // Example: median 23,500 gives a 23,000 minimum and a 3,000 amount. A median of 40,000
            // caps the minimum at 30,000, but the amount uses 40,000 and comes to 4,000.
            long minimumOrderAmount = RecommendedMinimumOrderAmount(stats);
            return new AttractiveDiscountDefaults
            {
                MinimumOrderAmount = minimumOrderAmount,
                Amount = RecommendedDiscountAmount(Math.Max(minimumOrderAmount, stats.Median)),
                RatePercent = DefaultDiscountRatePercent
            };
        }
    }
}
