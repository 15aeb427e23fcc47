using welretec.Models;
using welretec.Services.Auth;

namespace welretec.Tests.Auth;

[Collection("server")]
public class SignInTests
{
    /// <summary>
    /// Caps each authorization so that a browser that never calls back fails the test instead of
    /// stalling it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private readonly StubServerFixture _server;

    public SignInTests(StubServerFixture server) => _server = server;

    private static async Task<string> AuthorizeAsync(OidcAuthService oidc, bool forceLogin = false)
    {
        using var cts = new CancellationTokenSource(Timeout);
        return await oidc.AuthorizeAsync(cts.Token, forceLogin);
    }

    /// <summary>Runs one step with the stand-in browser told something through its environment.</summary>
    private static async Task<T> WithBrowserEnv<T>(string name, string value, Func<Task<T>> step)
    {
        // Setting null in the finally removes the variable even when the step throws, so later
        // tests see a plain browser.
        Environment.SetEnvironmentVariable(name, value);
        try { return await step(); }
        finally { Environment.SetEnvironmentVariable(name, null); }
    }

    [Fact]
    public async Task SignIn_end_to_end_then_refresh_sign_out_and_revoke()
    {
        // The expected user ids and the two linked accounts are values the fixture's seed data
        // must supply.
        var oidc = new OidcAuthService();
        var code = await AuthorizeAsync(oidc, forceLogin: true);
        var tokens = await oidc.ExchangeCodeAsync(code);
        Assert.NotNull(tokens);
        Assert.Equal("1001", IdTokenClaims.TryGetObnelorUserId(tokens!.IdToken));

        var biz = new BizPlatformAuthService();
        var signIn = await biz.SignInAsync(tokens.AccessToken);
        Assert.Equal(5001, signIn.BusinessUserId);
        Assert.NotEmpty(signIn.BusinessUserToken);

        var accounts = await biz.GetBusinessAccountsAsync(signIn.BusinessUserToken);
        Assert.Equal(2, accounts.Count);
        var chosen = BizAccountSelector.SelectPreferred(accounts);
        Assert.Equal("OBNELOR", chosen!.PartnerType);
        Assert.Contains("pickup", chosen.AvailableServices);

        // The authorize URL went through the stand-in browser, with prompt=login.
        using var http = new HttpClient();
        var opened = await http.GetStringAsync(_server.Url + "/stub/opened");
        Assert.Contains("prompt=login", opened);

        // Refresh rotates the refresh token. Reusing the old one fails with invalid_grant, which
        // SessionLossReason classifies as http.
        var oldRefresh = tokens.RefreshToken;
        var refreshed = await oidc.RefreshTokenAsync();
        Assert.NotEqual(oldRefresh, refreshed!.RefreshToken);
        var failed = await Assert.ThrowsAsync<OidcTokenRefreshException>(() => oidc.RefreshTokenAsync(oldRefresh));
        Assert.Equal("invalid_grant", failed.OAuthError);
        Assert.Equal("http", SessionLossReason.Classify(failed).Kind);

        Assert.True(await biz.SignOutAsync(signIn.BusinessUserToken));
        // After sign-out, the same business user token surfaces as
        // NoLinkedBusinessAccountException.
        await Assert.ThrowsAsync<NoLinkedBusinessAccountException>(() => biz.GetBusinessAccountsAsync(signIn.BusinessUserToken));

        // The refresh token is kept before revoking because RevokeTokenAsync clears Tokens to
        // null. The revoked token must then fail to refresh.
        var refreshToken = refreshed.RefreshToken;
        await oidc.RevokeTokenAsync();
        Assert.Null(oidc.Tokens);
        await Assert.ThrowsAsync<OidcTokenRefreshException>(() => oidc.RefreshTokenAsync(refreshToken));
    }

    [Fact]
    public async Task Refused_sign_in_reports_access_denied()
    {
        var ex = await Assert.ThrowsAsync<Exception>(() =>
            WithBrowserEnv("STUB_BROWSER_REFUSE", "1", () => AuthorizeAsync(new OidcAuthService())));
        Assert.Contains("access_denied", ex.Message);
    }

    [Fact]
    public async Task Callback_with_another_state_is_rejected()
    {
        // A test browser that answers the loopback callback itself, with a state of its own.
        var dir = Directory.CreateTempSubdirectory("browser-").FullName;
        // The fake xdg-open pulls redirect_uri from its first argument, decodes %3A and %2F, and
        // calls that callback in the background with code abc and state forged.
        var script = Path.Combine(dir, "xdg-open");
        await File.WriteAllTextAsync(script,
            "#!/bin/bash\nredirect=$(printf '%s' \"$1\" | sed -E 's/.*redirect_uri=([^&]*).*/\\1/; s/%3A/:/g; s/%2F/\\//g')\n"
            + "curl -s -o /dev/null \"$redirect?code=abc&state=forged\" &\n");
        // Without the execute bit, the script would not be run from PATH.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // PATH is saved because UseBrowser changes it for the whole process; the finally puts it
        // back.
        var path = Environment.GetEnvironmentVariable("PATH");
        StubServerFixture.UseBrowser(dir);
        try
        {
            var ex = await Assert.ThrowsAsync<Exception>(() => AuthorizeAsync(new OidcAuthService()));
            Assert.StartsWith("State mismatch", ex.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task Terms_not_agreed_gives_code_40001()
    {
        var oidc = new OidcAuthService();
        // User 1002, chosen through the login hint, has not agreed to the terms, so the platform
        // sign-in fails with code 40001.
        var code = await WithBrowserEnv("STUB_BROWSER_LOGIN_HINT", "1002", () => AuthorizeAsync(oidc));
        var tokens = await oidc.ExchangeCodeAsync(code);

        var ex = await Assert.ThrowsAsync<BizPlatformAuthException>(() => new BizPlatformAuthService().SignInAsync(tokens!.AccessToken));
        Assert.Equal(40001, ex.Code);
    }

    [Fact]
    public async Task Code_exchange_with_a_used_code_fails()
    {
        var oidc = new OidcAuthService();
        var code = await AuthorizeAsync(oidc);
        await oidc.ExchangeCodeAsync(code);
        // Authorization codes are single use, so a second exchange of the same code fails.
        var ex = await Assert.ThrowsAsync<Exception>(() => oidc.ExchangeCodeAsync(code));
        Assert.StartsWith("Token exchange failed", ex.Message);
    }
}
