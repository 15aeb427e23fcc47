// Stand-in for the business platform gateway (sign-in, business accounts, sign-out). Not the real service.
namespace StubServer;

public static class BusinessPlatform
{
    public static void Map(WebApplication app, StubState state)
    {
        app.MapPost("/auth/api/v2/auths/sign_in", (HttpRequest req) =>
        {
            var auth = req.Headers.Authorization.ToString();
            var user = auth.StartsWith("Bearer ") && state.AccessTokens.TryGetValue(auth["Bearer ".Length..], out var grant)
                ? state.SignInUsers.FirstOrDefault(u => u.Sub == grant.Sub)
                : null;
            if (user == null)
                return StubState.Unauthorized("invalid access token");
            if (!user.TermsAgreed)
                return StubState.Error(403, 40001, "terms not agreed");

            var token = StubState.NewToken();
            state.BusinessTokens[token] = user.BusinessUserId;
            return Results.Json(new { data = new { businessUser = new { id = user.BusinessUserId, businessUserToken = token } } });
        });

        // 401 is also how the real service says "no linked store", so a user without accounts gets it too.
        app.MapGet("/pickup-merchant/api/v1/business-accounts", (HttpRequest req) =>
        {
            var user = state.RequireBusinessUser(req);
            if (user == null)
                return StubState.Unauthorized();
            var items = state.BusinessAccounts.Where(a => user.AccountIds.Contains(a.Id)).ToList();
            return items.Count == 0
                ? StubState.Unauthorized("no linked business account")
                : Results.Json(new { data = new { items } });
        });

        app.MapPost("/auth/api/v1/auths/sign_out", (HttpRequest req) =>
        {
            state.BusinessTokens.TryRemove(req.Headers["X-BUSINESS-USER-TOKEN"].ToString(), out _);
            return Results.Json(new { });
        });
    }
}
