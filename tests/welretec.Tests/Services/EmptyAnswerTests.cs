/*
 * Starts a minimal web server on a free loopback port, points the API client at it through
 * POS_SERVER_URL, and checks three answers. A 204 answer to a POST completes without error, and a
 * "data" field that is null or an empty string reads as an empty list. The environment variable is
 * restored in finally so later tests see their own value.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using welretec.Models;
using welretec.Services.Api;

namespace welretec.Tests.Services;

/// <summary>
/// Successful answers that carry no body or a null "data", from a server of the test's own on
/// 127.0.0.1 (in the server collection, which owns POS_SERVER_URL).
/// </summary>
[Collection("server")]
public class EmptyAnswerTests
{
    [Fact]
    public async Task A_post_answered_with_no_content_succeeds_and_null_data_lists_nothing()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port, and app.Urls reports the bound address once
        // StartAsync has run.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        app.MapPost("/pickup-merchant/api/v1/orders/{id}/complete-pickup", () => Results.NoContent());
        app.MapGet("/pickup-merchant/api/v1/orders/ongoing", () => Results.Text("{\"data\":null}", "application/json"));
        // An empty string where a list is expected must also give an empty result rather than an
        // error.
        app.MapGet("/pickup-merchant/api/v1/menus", () => Results.Text("{\"data\":\"\"}", "application/json"));
        await app.StartAsync();

        var before = Environment.GetEnvironmentVariable("POS_SERVER_URL");
        Environment.SetEnvironmentVariable("POS_SERVER_URL", app.Urls.First());
        try
        {
            var api = new ApiClient(new AccountInfo { BusinessUserToken = "t", CurrentBaId = 1 });
            await new OrderApiService(api).CompletePickupAsync("o1");
            Assert.Empty(await new OrderApiService(api).GetOngoingOrderSnapshotsAsync());
            Assert.Empty(await new MenuApiService(api).GetAllMenusAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("POS_SERVER_URL", before);
        }
    }
}
