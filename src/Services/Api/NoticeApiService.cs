/*
 * Reads one page of notices for a fixed channel and maps it into a NoticePage with a total count
 * and items. page and size go into the query string unchanged. Items with missing fields get "", 0
 * or null instead of failing.
 */
using welretec.Models;
using System.Text.Json;

namespace welretec.Services.Api;

public class NoticeApiService : INoticeApiService
{
    private readonly ApiClient _api;

    public NoticeApiService(ApiClient api)
    {
        _api = api;
    }

    public async Task<NoticePage> GetNoticesAsync(int page, int size)
    {
        using var doc = await _api.GetAsync($"/api/v1/notices?channel=OBNELOR_POS_DOTNET&page={page}&size={size}");
        var root = doc.RootElement;
        var result = new NoticePage();

        // Without a "data" object the caller gets a page with default values and no items.
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            return result;

        // TotalCount keeps the NoticePage default when totalCount is absent or not a number.
        if (data.TryGetProperty("totalCount", out var total) && total.ValueKind == JsonValueKind.Number)
            result.TotalCount = total.GetInt32();

        if (data.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            // Each array element becomes one NoticeItem, in response order.
            foreach (var item in items.EnumerateArray())
            {
                result.Items.Add(new NoticeItem
                {
                    Id = SafeGetLong(item, "id"),
                    Title = SafeGetString(item, "title"),
                    Body = SafeGetString(item, "body"),
                    PublishedAt = SafeGetDateTimeOffset(item, "publishedAt"),
                });
            }
        }

        return result;
    }

    private static string SafeGetString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static long SafeGetLong(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0L;

    /// <summary>
    /// Returns null when the property is missing, not a string, or not accepted by
    /// DateTimeOffset.TryParse, so a bad date leaves PublishedAt empty and the notice is still
    /// kept.
    /// </summary>
    private static DateTimeOffset? SafeGetDateTimeOffset(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        return DateTimeOffset.TryParse(v.GetString(), out var parsed) ? parsed : null;
    }
}
