/*
 * Fetches display categories and menus from the menu endpoints, maps the JSON into model objects,
 * and sends menu status changes as a PUT. Each list method keeps its JsonDocument in a using block
 * and enumerates ExtractItems fully inside it, because the lazily yielded JsonElements are only
 * valid while the document is alive. Field readers never throw on missing or mistyped properties;
 * defaults fill in instead.
 */
using welretec.Models;
using System.Text.Json;

namespace welretec.Services.Api;

public class MenuApiService : IMenuApiService
{
    private readonly ApiClient _api;

    public MenuApiService(ApiClient api) => _api = api;

    public async Task<List<DisplayCategory>> GetDisplayCategoriesAsync()
    {
        using var doc = await _api.GetAsync("/api/v1/display-categories");
        var list = new List<DisplayCategory>();
        foreach (var item in ExtractItems(doc.RootElement))
        {
            list.Add(new DisplayCategory
            {
                Id = SafeGetString(item, "id"),
                Name = SafeGetString(item, "name"),
                Status = SafeGetString(item, "status"),
                MenuCount = SafeGetInt(item, "menuCount"),
                DisplayOrder = SafeGetInt(item, "displayOrder")
            });
        }
        return list;
    }

    public async Task<List<Menu>> GetAllMenusAsync()
    {
        using var doc = await _api.GetAsync("/api/v1/menus");
        var list = new List<Menu>();
        foreach (var item in ExtractItems(doc.RootElement))
            list.Add(ParseMenu(item));
        return list;
    }

    public async Task<List<Menu>> SearchMenusAsync(string displayCategoryId)
    {
        var path = $"/api/v2/menus/search?displayCategoryId={Uri.EscapeDataString(displayCategoryId)}";
        using var doc = await _api.GetAsync(path);
        var list = new List<Menu>();
        foreach (var item in ExtractItems(doc.RootElement))
            list.Add(ParseMenu(item));
        return list;
    }

    public async Task UpdateMenuStatusAsync(string menuId, MenuStatus status)
    {
        // Produces {"status": value} from ToApiString; the response document from PutAsync is not
        // used.
        var body = JsonSerializer.Serialize(new { status = status.ToApiString() });
        await _api.PutAsync($"/api/v1/menus/{menuId}/status", body);
    }

    /// <summary>
    /// Public and static so a single menu element can be mapped elsewhere. Discount is assigned
    /// only when "discount" is a JSON object; a missing or null discount leaves the Menu default in
    /// place.
    /// </summary>
    public static Menu ParseMenu(JsonElement el)
    {
        var menu = new Menu
        {
            Id = SafeGetString(el, "id"),
            Name = SafeGetString(el, "name"),
            Price = SafeGetInt(el, "price"),
            MainImageUrl = TryGetString(el, "mainImageUrl"),
            Status = SafeGetString(el, "status").ParseMenuStatus(),
        };

        if (el.TryGetProperty("discount", out var disc) && disc.ValueKind == JsonValueKind.Object)
        {
            menu.Discount = new MenuDiscount
            {
                DiscountMethod = SafeGetString(disc, "discountMethod").ParseDiscountMethod(),
                DiscountValue = SafeGetDouble(disc, "discountValue")
            };
        }

        return menu;
    }

    /// <summary>
    /// Accepts two shapes, {"data": [...]} and {"data": {"items": [...]}}; any other form of data,
    /// or no data property, yields nothing, so the callers return an empty list.
    /// </summary>
    private static IEnumerable<JsonElement> ExtractItems(JsonElement root)
    {
        if (root.TryGetProperty("data", out var data))
        {
            if (data.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in data.EnumerateArray())
                    yield return item;
            }
            else if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                    yield return item;
            }
        }
    }

    private static string SafeGetString(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Unlike SafeGetString this gives null, not "", so a missing or non-string mainImageUrl stays
    /// null.
    /// </summary>
    private static string? TryGetString(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Gives 0 when the value is absent, not a number, or not a whole number in Int32 range; for
    /// example "price": 1200.5 and "price": 3000000000 both map to 0.
    /// </summary>
    private static int SafeGetInt(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

    private static double SafeGetDouble(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n) ? n : 0;
}
