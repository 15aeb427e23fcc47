// Stand-in for the pickup-merchant menu API (display categories, menus, sold-out/hide status) and the menu images it links to. Not the real service.
using System.Text.Json;

namespace StubServer;

/// <summary>A menu's discount: RATE (value a fraction, 0.15 = 15%) or AMOUNT (whole won off).</summary>
public sealed record StubMenuDiscount(string DiscountMethod, double DiscountValue);

/// <summary>A display category as GET display-categories sends it; ids are JSON strings.</summary>
public sealed record StubDisplayCategory(string Id, string Name, string Status, int MenuCount, int DisplayOrder);

/// <summary>A menu as the client's parser reads it (MenuApiService.ParseMenu); the id is a JSON string and
/// mainImageUrl is absolute (or null).</summary>
public sealed record StubMenuItem(string Id, string Name, int Price, string? MainImageUrl, string Status,
    StubMenuDiscount? Discount, string DisplayCategoryId);

/// <summary>One category of the "displayCategories" seed section. Its displayOrder is its position among the
/// account's categories (1-based) and its menuCount the number of its menus, so neither can disagree with the list.</summary>
public sealed record SeedDisplayCategory(long AccountId, string Id, string Name, SeedMenu[]? Menus, string Status = "OPEN");

/// <summary>A seeded menu. Image names a picture served by GET /stub/images/{image}.png (null: no image).</summary>
public sealed record SeedMenu(string Id, string Name, int Price, string Status = "OPEN", string? Image = null,
    StubMenuDiscount? Discount = null);

public sealed record MenuStatusBody(string? Status);
public sealed record FailNextBody(int? Count);

public static class Menus
{
    public const string Base = "/pickup-merchant/api";
    public static readonly string[] Statuses = ["OPEN", "SOLD_OUT", "CLOSE"];

    /// <summary>An 8×8 light grey PNG: every menu image the stand-in serves.</summary>
    public static readonly byte[] BlankPng =
    [
        0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0x00, 0x00, 0x0D, 0x49, 0x48, 0x44, 0x52,
        0x00, 0x00, 0x00, 0x08, 0x00, 0x00, 0x00, 0x08, 0x08, 0x02, 0x00, 0x00, 0x00, 0x4B, 0x6D, 0x29,
        0xDC, 0x00, 0x00, 0x00, 0x0F, 0x49, 0x44, 0x41, 0x54, 0x78, 0xDA, 0x63, 0x78, 0x87, 0x03, 0x30,
        0x0C, 0x2D, 0x09, 0x00, 0xBE, 0xD3, 0xB2, 0x81, 0x6B, 0x33, 0x16, 0xA7, 0x00, 0x00, 0x00, 0x00,
        0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82,
    ];

    public static void Map(WebApplication app, StubState state)
    {
        var seed = state.Section<SeedDisplayCategory[]>("displayCategories") ?? [];
        var gate = new Lock();
        // Live menus in seed order (category by category); a status change replaces the entry.
        var menus = seed.SelectMany(c => (c.Menus ?? []).Select(m => (c.AccountId, CategoryId: c.Id, Menu: m))).ToList();
        int failNext = 0;

        IResult Scoped(HttpRequest req, Func<long, IResult> handle) => state.ForStore(req, handle);

        // The image URL is built from the request's own scheme and host, so it works on any port.
        StubMenuItem Out(HttpRequest req, string categoryId, SeedMenu m) => new(m.Id, m.Name, m.Price,
            m.Image is { } image ? $"{req.Scheme}://{req.Host}/stub/images/{Uri.EscapeDataString(image)}.png" : null,
            m.Status, m.Discount, categoryId);

        StubMenuItem[] List(HttpRequest req, long accountId, string? categoryId = null)
        {
            lock (gate)
                return [.. menus.Where(e => e.AccountId == accountId && (categoryId == null || e.CategoryId == categoryId))
                    .Select(e => Out(req, e.CategoryId, e.Menu))];
        }

        app.MapGet(Base + "/v1/display-categories", (HttpRequest req) => Scoped(req, accountId =>
        {
            var items = seed.Where(c => c.AccountId == accountId)
                .Select((c, i) => new StubDisplayCategory(c.Id, c.Name, c.Status, c.Menus?.Length ?? 0, i + 1));
            return Results.Json(new { data = new { items } });
        }));

        // Every menu of the store, category by category.
        app.MapGet(Base + "/v1/menus", (HttpRequest req) => Scoped(req, accountId =>
            Results.Json(new { data = new { items = List(req, accountId) } })));

        // The menus of one category: 400 without displayCategoryId, 404 for a category the store doesn't have.
        app.MapGet(Base + "/v2/menus/search", (HttpRequest req) => Scoped(req, accountId =>
        {
            var categoryId = req.Query["displayCategoryId"].ToString();
            if (categoryId == "")
                return StubState.Error(400, 40000, "displayCategoryId required");
            return seed.Any(c => c.AccountId == accountId && c.Id == categoryId)
                ? Results.Json(new { data = new { items = List(req, accountId, categoryId) } })
                : StubState.Error(404, 40400, "display category not found: " + categoryId);
        }));

        // Body {"status":"OPEN"|"SOLD_OUT"|"CLOSE"}; answers {"data":menu}. While /stub/menus/fail-next has
        // failures left, a valid change answers 500 instead and changes nothing.
        app.MapPut(Base + "/v1/menus/{id}/status", async (HttpRequest req, string id) =>
        {
            var status = (await Body<MenuStatusBody>(req))?.Status;
            return Scoped(req, accountId =>
            {
                if (!Statuses.Contains(status))
                    return StubState.Error(400, 40000, "status must be one of " + string.Join(", ", Statuses));
                lock (gate)
                {
                    var i = menus.FindIndex(e => e.AccountId == accountId && e.Menu.Id == id);
                    if (i < 0)
                        return StubState.Error(404, 40400, "menu not found: " + id);
                    if (failNext > 0)
                    {
                        failNext--;
                        return StubState.Error(500, 50000, "stand-in failure (POST /stub/menus/fail-next)");
                    }
                    var entry = menus[i] = menus[i] with { Menu = menus[i].Menu with { Status = status! } };
                    return Results.Json(new { data = Out(req, entry.CategoryId, entry.Menu) });
                }
            });
        });

        // Stand-in switch: the next {"count":N} menu status changes (default 1; 0 clears) answer 500, so the
        // client's rollback can be seen. Answers {"data":{"failNext":N}}.
        app.MapPost("/stub/menus/fail-next", async (HttpRequest req) =>
        {
            var count = (await Body<FailNextBody>(req))?.Count ?? 1;
            if (count < 0)
                return StubState.Error(400, 40000, "count must be 0 or more");
            lock (gate) failNext = count;
            return Results.Json(new { data = new { failNext = count } });
        });

        // The menu pictures: any name gets the same blank PNG.
        app.MapGet("/stub/images/{name}.png", (string name) => Results.Bytes(BlankPng, "image/png"));
    }

    /// <summary>The JSON body whatever its content type; null when absent or not that shape.</summary>
    internal static async Task<T?> Body<T>(HttpRequest req) where T : class
    {
        try { return await JsonSerializer.DeserializeAsync<T>(req.Body, StubState.Json); }
        catch (JsonException) { return null; }
    }
}
