/*
 * Models a pickup order for UI binding, with display text, timers and discount rows computed from
 * server fields rather than stored. Order derives from ObservableObject, but its computed getters
 * raise no change notifications themselves, so the time-based values update on screen only when
 * RefreshTimerDisplay is called. DiscountLines sorts OrderDiscount entries into fixed DiscountLine
 * rows by who created them, while the item, customer and option types are plain data the summaries
 * read.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace welretec.Models;

/// <summary>주문 모델.</summary>
public partial class Order : ObservableObject
{
    /// <summary>기본 준비시간(분).</summary>
    public const int DefaultPrepMinutes = 15;

    public string Id { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string Title { get; set; } = "";
    public OrderStatus Status { get; set; }
    public string? CustomerMemo { get; set; }
    public decimal TotalPrice { get; set; }
    public decimal FinalPrice { get; set; }
    public decimal PayAmount { get; set; }
    public decimal MenuDiscountedPrice { get; set; }
    public Customer Customer { get; set; } = new();
    public List<OrderItem> OrderItems { get; set; } = new();
    public List<OrderDiscount> Discounts { get; set; } = new();
    public DateTime OrderedAt { get; set; }
    public DateTime? AcceptedAt { get; set; }
    public int? EstimatedPreparationTime { get; set; }
    public int? SuggestedPreparationMinutes { get; set; }
    public bool? SuggestedPreparationBasedOnStoreHistory { get; set; }
    public DateTime? ExpectedPickupAt { get; set; }
    public CancelReason? CancelReason { get; set; }
    public int RenotifyCount { get; set; }
    public int MaxRenotifyCount { get; set; } = 2;

    public int TotalQuantity => OrderItems.Sum(i => i.Quantity);
    /// <summary>
    /// Prefers the server total when it is positive; otherwise sums each item's DisplayPrice, so
    /// items showing 5,000 and a discounted 3,000 give 8,000.
    /// </summary>
    public decimal MenuDiscountedTotal => MenuDiscountedPrice > 0 ? MenuDiscountedPrice : OrderItems.Sum(i => i.DisplayPrice);
    /// <summary>
    /// With 3 items totaling 12500 this renders 3개 · 12,500원 under comma-grouping cultures, since
    /// N0 follows the current culture.
    /// </summary>
    public string Summary => $"{TotalQuantity}개 · {MenuDiscountedTotal:N0}원";
    public string MenuSummary => string.Join(", ", OrderItems.Select(i => i.Menu.Name));
    public string OrderedAtText => OrderedAt.ToString("yyyy.MM.dd HH:mm");
    public string OrderedAtShort => OrderedAt.ToString("MM.dd HH:mm");
    public bool IsCanceled => Status == OrderStatus.Canceled;
    public string CancelReasonText => CancelReason switch
    {
        Models.CancelReason.SoldOut => "품절(재료소진)",
        Models.CancelReason.StoreIssue => "가게사정",
        Models.CancelReason.TooBusy => "조리지연(매장혼잡)",
        Models.CancelReason.RequestNotApplicable => "요청사항 적용 불가",
        Models.CancelReason.CustomerContact => "고객 요청",
        _ => ""
    };

    public string TimeAgo
    {
        get
        {
            // Compares against local DateTime.Now, so a future OrderedAt gives a negative diff and
            // falls into 방금전.
            var diff = DateTime.Now - OrderedAt;
            // Each threshold truncates by casting: 59.9 minutes gives 59분전, and 90 minutes fails
            // the hour check and gives 1시간전.
            if (diff.TotalMinutes < 1) return "방금전";
            if (diff.TotalHours < 1) return $"{(int)diff.TotalMinutes}분전";
            if (diff.TotalDays < 1) return $"{(int)diff.TotalHours}시간전";
            return $"{(int)diff.TotalDays}일전";
        }
    }
    public int? RemainingMinutes
    {
        get
        {
            // A server pickup time wins over the accept-time estimate; Math.Floor rounds toward
            // negative, so 4.5 minutes left gives 4 and 30 seconds late already gives -1.
            if (ExpectedPickupAt != null)
                return (int)Math.Floor((ExpectedPickupAt.Value - DateTime.Now).TotalMinutes);
            // Falls back to AcceptedAt plus EstimatedPreparationTime minutes; with neither source
            // the result is null and the text shows -.
            if (AcceptedAt != null && EstimatedPreparationTime != null)
                return (int)Math.Floor((AcceptedAt.Value.AddMinutes(EstimatedPreparationTime.Value) - DateTime.Now).TotalMinutes);
            return null;
        }
    }
    public string RemainingTimeText
    {
        get
        {
            var r = RemainingMinutes;
            if (r == null) return "-";
            // Overdue values drop their sign and gain a plus, so -3 renders as +3분, three minutes
            // past the expected time.
            return r >= 0 ? $"{r}분" : $"+{Math.Abs(r.Value)}분";
        }
    }
    /// <summary>
    /// The relational pattern is false for null, so an order with no timing source is never
    /// overdue.
    /// </summary>
    public bool IsOverdue => RemainingMinutes is < 0;
    public string TimeLabel => IsOverdue ? "예정시간" : "픽업까지";

    /// <summary>타이머 표시 관련 바인딩을 새로고침한다.</summary>
    public void RefreshTimerDisplay()
    {
        // These getters read DateTime.Now and have no backing field, so their bindings refresh
        // only when this method raises the notifications.
        OnPropertyChanged(nameof(RemainingMinutes));
        OnPropertyChanged(nameof(RemainingTimeText));
        OnPropertyChanged(nameof(IsOverdue));
        OnPropertyChanged(nameof(TimeLabel));
        // TimeAgo(생성 후 경과 시간)는 캐시된 속성이 아닌 계산 getter이므로 함께 새로고침한다.
        OnPropertyChanged(nameof(TimeAgo));
    }

    /// <summary>파트너십 쿠폰 코드 접두사와 배지 문구.</summary>
    private const string PartnershipCouponCodePrefix = "PARTNERSHIP_";
    private const string PartnershipBadgeText = "파트너십 매장 지원";

    /// <summary>
    /// A null code never matches; the prefix check ignores case, so partnership_abc also qualifies.
    /// </summary>
    private static bool IsPartnershipCoupon(string? couponCode)
        => couponCode != null && couponCode.StartsWith(PartnershipCouponCodePrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>할인 표시 항목.
    /// 출력 순서: 매장 → 브랜드 → 당근 할인(각각 금액>0일 때만). 항목별 고정 라벨 사용.</summary>
    public IReadOnlyList<DiscountLine> DiscountLines
    {
        get
        {
            // Rebuilt on every read, so each access re-sums Discounts; rows keep store, brand,
            // platform order and are added only for a positive total.
            var lines = new List<DiscountLine>();

            // 매장 할인 — createdBy=STORE 만 합산.
            var storeAmount = Discounts
                .Where(d => d.CreatedBy == DiscountCreatedBy.Store)
                .Sum(d => d.Amount);
            if (storeAmount > 0) lines.Add(new DiscountLine("매장 할인", storeAmount));

            // 브랜드 프로모션 — createdBy=BRAND 금액 합산, subLabel은 점주부담(storeBearerShareAmount) 합산.
            var brand = Discounts.Where(d => d.CreatedBy == DiscountCreatedBy.Brand).ToList();
            var brandAmount = brand.Sum(d => d.Amount);
            if (brandAmount > 0)
            {
                // The store's share is summed over the same brand discounts: 2,000 with share
                // 1,000 plus 1,000 with share 500 gives a 3,000 row labelled (점주부담 1,500원).
                var storeBearer = brand.Sum(d => d.StoreBearerShareAmount);
                lines.Add(new DiscountLine("브랜드 프로모션", brandAmount, $"(점주부담 {storeBearer:N0}원)"));
            }

            // 당근 할인 — createdBy=PLATFORM 금액 합산.
            //   badge는 couponCode prefix 기반.
            var platform = Discounts.Where(d => d.CreatedBy == DiscountCreatedBy.Platform).ToList();
            var platformAmount = platform.Sum(d => d.Amount);
            if (platformAmount > 0)
            {
                // One partnership coupon among platform discounts badges the whole combined row,
                // whose amount still includes every platform discount.
                var partnership = platform.Any(d => IsPartnershipCoupon(d.CouponCode));
                lines.Add(new DiscountLine("당근 할인", platformAmount, "(당근부담 100%)", partnership ? PartnershipBadgeText : null));
            }

            return lines;
        }
    }

    public bool HasDiscounts => DiscountLines.Count > 0;

    /// <summary>전화번호 만료 여부.</summary>
    [ObservableProperty] private bool _isPhoneExpired;
}

// 원본 order.js class OrderDiscount 포트.
// 분류는 createdBy 로 하고, name 은 표시용으로 유지.
public class OrderDiscount
{
    public string Name { get; set; } = "";
    public decimal Amount { get; set; }
    public DiscountCreatedBy CreatedBy { get; set; }
    public decimal StoreBearerShareAmount { get; set; }
    public string? CouponCode { get; set; }
}

/// <summary>할인 UI 항목 — 고정 라벨(매장 할인/브랜드 프로모션/당근 할인)로 UI가 렌더하도록 Order 측에서 분류해 전달한다.</summary>
public class DiscountLine
{
    /// <summary>
    /// Label and amount are required; sub-label and badge are optional, and their Has flags treat
    /// null and empty alike.
    /// </summary>
    public DiscountLine(string label, decimal amount, string? subLabel = null, string? badgeText = null)
    {
        Label = label;
        Amount = amount;
        SubLabel = subLabel;
        BadgeText = badgeText;
    }

    public string Label { get; }
    public string? SubLabel { get; }
    public bool HasSubLabel => !string.IsNullOrEmpty(SubLabel);
    public decimal Amount { get; }
    /// <summary>
    /// Always prefixed with a minus, so 3000 renders as -3,000원 under comma-grouping cultures.
    /// </summary>
    public string AmountText => $"-{Amount:N0}원";
    public string? BadgeText { get; }
    public bool HasBadge => !string.IsNullOrEmpty(BadgeText);
}

// 주문 고객 정보.
public class Customer
{
    public string Nickname { get; set; } = "";
    public string? ProfileImageUrl { get; set; }
    /// <summary>단골 여부(팔로우 시각).</summary>
    public DateTime? FollowedAt { get; set; }
    public bool IsRegular => FollowedAt != null;
    /// <summary>이 매장에서 완료한 주문 건수.</summary>
    public int? StoreOrderCount { get; set; }
    public bool HasStoreOrderCount => StoreOrderCount != null;
    /// <summary>
    /// Null gives empty text, which HasStoreOrderCount lets a view tell apart; 4 gives 주문 4회.
    /// </summary>
    public string StoreOrderCountText => StoreOrderCount is int n ? $"주문 {n}회" : "";
}

// 원본 order-item.js 포트.
public class OrderItem
{
    public OrderItemMenu Menu { get; set; } = new();
    public int Quantity { get; set; }
    public decimal TotalPrice { get; set; }
    /// <summary>할인 적용 시 항목 총액 — 0보다 크면 표시용 우선값.</summary>
    public decimal DiscountedTotalPrice { get; set; }
    /// <summary>
    /// Zero means no discount, so an item at 7,000 with DiscountedTotalPrice 0 shows 7,000, and
    /// with 6,000 shows 6,000.
    /// </summary>
    public decimal DisplayPrice => DiscountedTotalPrice > 0 ? DiscountedTotalPrice : TotalPrice;
}

// 원본 order.js OrderItemMenu.
public class OrderItemMenu
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public decimal TotalPrice { get; set; }
    public List<OrderItemOption> Options { get; set; } = new();
}

// 원본 order.js OrderItemOption.
public class OrderItemOption
{
    public string Name { get; set; } = "";
    public List<OrderItemOptionItem> OptionItems { get; set; } = new();
}

// 원본 OrderItemOption.OptionItem.
public class OrderItemOptionItem
{
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public decimal TotalPrice { get; set; }
}

// 주문 건수(new/inProgress/total/canceledToday/pickupCompletedToday).
public class OrderCount
{
    public int New { get; set; }
    public int InProgress { get; set; }
    public int Total { get; set; }
    public int CanceledToday { get; set; }
    public int PickupCompletedToday { get; set; }
}
