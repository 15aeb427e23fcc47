// Stand-in for the pickup-merchant POS notices (paged, newest first), plus switches that add or clear notices (/stub/notices). Not the real service.
using System.Globalization;
using System.Text.Json;

namespace StubServer;

/// <summary>A notice as the seed's "notices" section and POST /stub/notices give it. "{base}" in the body becomes
/// the stand-in's own scheme://host of each request, so a link in it opens on whatever port the stand-in runs.</summary>
public sealed record StubNotice(long Id, string Title, string Body, DateTimeOffset PublishedAt, string? Channel = null);

public static class Notices
{
    public const string Path = "/pickup-merchant/api/v1/notices";
    /// <summary>The one channel the client asks for (NoticeApiService); a seed notice without a channel is in it.</summary>
    public const string PosChannel = "OBNELOR_POS_DOTNET";
    public const int MaxSize = 100;
    /// <summary>Korea Standard Time, the offset publishedAt is written with when a notice is added without one.</summary>
    private static readonly TimeSpan Kst = TimeSpan.FromHours(9);

    private sealed record AddNoticeBody(string? Title, string? Body, string? PublishedAt, string? Channel);

    public static void Map(WebApplication app, StubState state)
    {
        var notices = new List<StubNotice>(state.Section<StubNotice[]>("notices") ?? []);

        // ?channel=OBNELOR_POS_DOTNET&page=<0-based>&size=<1..100> with the business user's token →
        // {"data":{"totalCount":N,"items":[{id,title,body,publishedAt}]}}, newest first. A page past the end has no items.
        app.MapGet(Path, (HttpRequest req) =>
        {
            if (state.RequireBusinessUser(req) == null)
                return StubState.Unauthorized();
            var q = req.Query;
            var channel = q["channel"].ToString();
            if (channel == "")
                return StubState.Error(400, 40000, "channel required");
            if (!TryInt(q["page"].ToString(), 0, out var page) || page < 0)
                return StubState.Error(400, 40000, "page must be a whole number ≥ 0");
            if (!TryInt(q["size"].ToString(), 10, out var size) || size < 1 || size > MaxSize)
                return StubState.Error(400, 40000, $"size must be a whole number from 1 to {MaxSize}");

            var baseUrl = $"{req.Scheme}://{req.Host}";
            List<StubNotice> inChannel;
            lock (notices)
                inChannel = [.. notices.Where(n => (n.Channel ?? PosChannel) == channel)
                    .OrderByDescending(n => n.PublishedAt).ThenByDescending(n => n.Id)];
            var skip = (long)page * size;
            var items = inChannel.Skip((int)Math.Min(skip, inChannel.Count)).Take(size)
                .Select(n => new { id = n.Id, title = n.Title, body = n.Body.Replace("{base}", baseUrl), publishedAt = n.PublishedAt })
                .ToArray();
            return Results.Json(new { data = new { totalCount = inChannel.Count, items } });
        });

        // Switch (no auth): adds a notice. Body {"title":"…","body":"…"} plus optional "publishedAt" (ISO with offset;
        // default now, +09:00) and "channel" (default OBNELOR_POS_DOTNET). The id is one more than the largest.
        app.MapPost("/stub/notices", async (HttpRequest req) =>
        {
            AddNoticeBody? body;
            try { body = await JsonSerializer.DeserializeAsync<AddNoticeBody>(req.Body, StubState.Json); }
            catch (JsonException) { body = null; }
            if (string.IsNullOrEmpty(body?.Title))
                return StubState.Error(400, 40000, "body {\"title\":\"…\",\"body\":\"…\"} required");
            var now = DateTimeOffset.UtcNow;
            var publishedAt = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)).ToOffset(Kst);
            if (body.PublishedAt != null && !DateTimeOffset.TryParse(body.PublishedAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out publishedAt))
                return StubState.Error(400, 40000, "publishedAt must be an ISO date-time, e.g. 2026-12-13T09:00:00+09:00");
            StubNotice notice;
            lock (notices)
            {
                notice = new StubNotice(notices.Count == 0 ? 1 : notices.Max(n => n.Id) + 1, body.Title, body.Body ?? "",
                    publishedAt, body.Channel);
                notices.Add(notice);
            }
            return Results.Json(new { data = notice });
        });

        // Switch (no auth): removes every notice (the Home card's empty state).
        app.MapDelete("/stub/notices", () =>
        {
            lock (notices)
            {
                var removed = notices.Count;
                notices.Clear();
                return Results.Json(new { removed });
            }
        });
    }

    /// <summary>An absent value gives the fallback; otherwise only a plain whole number parses.</summary>
    private static bool TryInt(string s, int fallback, out int value)
    {
        value = fallback;
        return s == "" || int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}
