using System.Net.Http.Json;
using System.Text.Json;
using welretec.Models;
using welretec.Services.Api;
using welretec.Services.Auth;

namespace welretec.Tests.Orders;

/// <summary>
/// Store 70001 on the stand-in, signed in once per run through the program's own sign-in, and the
/// stand-in's customer side (place and cancel orders) for tests that change state.
/// </summary>
internal static class OrderStand
{
    public const long StoreId = 70001;
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private static readonly HttpClient Http = new();
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static (string Url, AccountInfo Account)? _signedIn;

    public static async Task<AccountInfo> AccountAsync(StubServerFixture server)
    {
        await Gate.WaitAsync();
        try
        {
            if (_signedIn is { } done && done.Url == server.Url) return done.Account;
            var oidc = new OidcAuthService();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var tokens = await oidc.ExchangeCodeAsync(await oidc.AuthorizeAsync(cts.Token));
            var signIn = await new BizPlatformAuthService().SignInAsync(tokens!.AccessToken);
            var account = new AccountInfo
            {
                BusinessUserId = signIn.BusinessUserId, BusinessUserToken = signIn.BusinessUserToken, CurrentBaId = StoreId,
            };
            _signedIn = (server.Url, account);
            return account;
        }
        finally { Gate.Release(); }
    }

    public static async Task<OrderApiService> ApiAsync(StubServerFixture server) =>
        new(new ApiClient(await AccountAsync(server)));

    /// <summary>A customer places an order at the store (POST /stub/orders); returns its id and order number.</summary>
    public static async Task<(string Id, string Number)> PlaceAsync(StubServerFixture server,
        string status = "PAYMENT_COMPLETED", int suggestedMinutes = 15)
    {
        var body = new
        {
            accountId = StoreId, status, suggestedPreparationMinutes = suggestedMinutes,
            items = new[] { new { name = "아메리카노", price = 4500, quantity = 2 } },
        };
        var data = await PostAsync(server, "/stub/orders", body);
        return (data.GetProperty("id").GetString()!, data.GetProperty("orderNumber").GetString()!);
    }

    /// <summary>The customer or the system cancels (POST /stub/orders/{id}/cancel, default ACCEPTANCE_TIMEOUT).</summary>
    public static Task CustomerCancelAsync(StubServerFixture server, string id) =>
        PostAsync(server, $"/stub/orders/{id}/cancel", new { });

    public static async Task<JsonElement> PostAsync(StubServerFixture server, string path, object body)
    {
        using var resp = await Http.PostAsJsonAsync(server.Url + path, body);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        return doc.RootElement.TryGetProperty("data", out var data) ? data.Clone() : doc.RootElement.Clone();
    }

    /// <summary>Waits for a condition another thread or the UI thread makes true.</summary>
    public static async Task Until(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("timed out waiting for " + what);
            await Task.Delay(20);
        }
    }
}
