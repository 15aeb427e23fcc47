/*
 * Backs the screen shown for a store tied to another POS. It builds the store-name line with the
 * correct Korean subject particle and picks the body text from the partner type.
 */
namespace welretec.ViewModels.Common;

public class UnsupportedStoreViewModel : ViewModelBase
{
    public const string DefaultBodyText =
        "기존에 이용하는 POS와 연동된 매장이에요.\n당근 주문 관리 및 이용은 기존 POS에서 해주세요.";

    public string StoreLine { get; }

    public bool HasStoreName => !string.IsNullOrEmpty(StoreLine);

    public string? PartnerType { get; }

    public string BodyText { get; }

    public string HintText => "다른 매장으로 전환하거나 로그아웃하려면 좌측 상단 매장명을 눌러주세요.";

    public UnsupportedStoreViewModel(string? storeName, string? partnerType = null)
    {
        // A null or blank name gives an empty StoreLine, so HasStoreName is false.
        storeName = (storeName ?? "").Trim();
        StoreLine = storeName.Length == 0 ? "" : storeName + SubjectParticle(storeName);
        PartnerType = partnerType;
        BodyText = ResolveBodyText(partnerType);
    }

    public UnsupportedStoreViewModel()
        : this("우리 매장", null)
    {
    }

    public static string ResolveBodyText(string? partnerType)
    {
        // Trimmed and upper-cased, so " tossplace " matches. A null or unknown type falls to
        // DefaultBodyText.
        var normalized = partnerType?.Trim().ToUpperInvariant();
        return normalized switch
        {
            "FOODTECH" => "기존에 사용하던 메이트포스를 사용해주세요",
            "HAPPYORDER" => "기존에 사용하던 해피오더 포스를 사용해주세요",
            "CJ" => "기존에 사용하던 CJ 포스를 사용해주세요",
            "LOTTE" => "기존에 사용하던 롯데 포스를 사용해주세요",
            "TOSSPLACE" => "기존에 사용하던 토스포스를 사용해주세요",
            _ => DefaultBodyText,
        };
    }

    private static string SubjectParticle(string word)
    {
        var last = word[^1];
        // Hangul syllables occupy U+AC00 to U+D7A3. A remainder of 0 modulo 28 means no final
        // consonant, which takes "는"; otherwise "은". For example, "우리 매장" becomes "우리 매장은". A
        // non-Hangul last character gets "는".
        if (last >= '\uAC00' && last <= '\uD7A3')
        {
            return (last - 0xAC00) % 28 == 0 ? "는" : "은";
        }
        return "는";
    }
}
