namespace welretec.Models;

/// <summary>
/// POS 공지사항 목록 항목.
/// </summary>
public class NoticeItem
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTimeOffset? PublishedAt { get; set; }
}

/// <summary>
/// NoticeItem.Body 본문을 분할한 단일 조각. IsLink 면 URL 조각.
/// </summary>
public readonly record struct NoticeBodySegment(string Text, bool IsLink);

/// <summary>
/// NoticeItem 본문 속 HTTP/HTTPS URL 을 클릭 가능한 조각으로 나누기 위해 본문을 분할하는 유틸.
/// URL 끝에 붙은 문장부호는 URL 에서 떼어 텍스트 조각으로 둔다.
/// </summary>
public static class NoticeBodyLinks
{
    /// <summary>
    /// \S+ runs to the next whitespace, so trailing punctuation is captured with the URL and
    /// trimmed off afterwards.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex UrlPattern =
        new(@"https?://\S+", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>URL 끝에서 떼어낼 문장부호.</summary>
    private static readonly char[] TrailingPunctuation = { '.', ',', ')', ']', '>' };

    /// <summary>본문을 URL 조각과 텍스트 조각으로 분할한다. 인접한 텍스트 조각은 합친다.</summary>
    public static List<NoticeBodySegment> Split(string body)
    {
        // The segment texts joined in order always equal the body, and an empty body gives an
        // empty list.
        var result = new List<NoticeBodySegment>();
        if (string.IsNullOrEmpty(body)) return result;

        var pos = 0;
        foreach (System.Text.RegularExpressions.Match match in UrlPattern.Matches(body))
        {
            if (match.Index > pos)
            {
                result.Add(new NoticeBodySegment(body[pos..match.Index], false));
            }

            var url = match.Value.TrimEnd(TrailingPunctuation);
            result.Add(new NoticeBodySegment(url, true));

            // The trail is the trimmed suffix, kept as text so no body character is lost.
            var trail = match.Value[url.Length..];

            // pos moves past the whole match, trail included, so the next text segment starts
            // after it.
            pos = match.Index + match.Length;
            if (trail.Length > 0)
            {
                result.Add(new NoticeBodySegment(trail, false));
            }
        }

        if (pos < body.Length)
        {
            result.Add(new NoticeBodySegment(body[pos..], false));
        }

        // The trail and the text after it come out as separate segments; merging joins them, e.g.
        // ")." + " more" → "). more".
        return MergeAdjacentTexts(result);
    }

    /// <summary>본문 속 URL 을 등장 순서대로 중복 없이 반환한다.</summary>
    public static List<string> Extract(string body)
    {
        // Duplicates are removed by exact, case-sensitive string comparison.
        var urls = Split(body)
            .Where(segment => segment.IsLink)
            .Select(segment => segment.Text)
            .ToList();
        return urls.Distinct().ToList();
    }

    /// <summary>연속된 텍스트 조각을 하나로 합친다.</summary>
    private static List<NoticeBodySegment> MergeAdjacentTexts(List<NoticeBodySegment> segments)
    {
        var result = new List<NoticeBodySegment>();
        foreach (var segment in segments)
        {
            if (result.Count > 0 && !segment.IsLink && !result[^1].IsLink)
            {
                result[^1] = new NoticeBodySegment(result[^1].Text + segment.Text, false);
                continue;
            }

            result.Add(segment);
        }
        return result;
    }
}
