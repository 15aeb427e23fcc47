using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using welretec.Models;
using welretec.Services.Api;
using welretec.Services.Auth;

namespace welretec.Tests.Auth;

public class AuthRulesTests
{
    [Fact]
    public void Unauthorized_signal_is_raised_once_per_30_seconds_and_only_for_401_or_403()
    {
        Assert.True(ApiClient.NeedsAccountRecovery(401));
        Assert.True(ApiClient.NeedsAccountRecovery(403));
        Assert.False(ApiClient.NeedsAccountRecovery(500));

        // Reset first so that a raise left by another test cannot suppress the first call. With t
        // at one day in ticks, t+10s is suppressed and t+30s raises again, so the 30 seconds run
        // from the raise at t, not from the suppressed call.
        ApiClient.ResetUnauthorizedThrottleForTest();
        var t = TimeSpan.FromDays(1).Ticks;
        Assert.True(ApiClient.ShouldRaiseUnauthorized(t));
        Assert.False(ApiClient.ShouldRaiseUnauthorized(t + TimeSpan.FromSeconds(10).Ticks));
        Assert.True(ApiClient.ShouldRaiseUnauthorized(t + TimeSpan.FromSeconds(30).Ticks));
        ApiClient.ResetUnauthorizedThrottleForTest();
    }

    [Fact]
    public void Account_selection_prefers_the_saved_id_then_the_first_active_then_the_first_valid()
    {
        // Id 0 counts as invalid here. Saved id 3 wins. With unknown id 99 the first active pick
        // is 2, not 0. With only ids 0 and 1, the inactive 1 is the first valid one. Id 0 alone
        // gives null.
        var accounts = new List<BizAccount>
        {
            new() { Id = 0, Status = "ACTIVE" },
            new() { Id = 1, Status = "INACTIVE" },
            new() { Id = 2, Status = "ACTIVE" },
            new() { Id = 3, Status = "ACTIVE" },
        };
        Assert.Equal(3, BizAccountSelector.SelectPreferred(accounts, 3)!.Id);
        Assert.Equal(2, BizAccountSelector.SelectPreferred(accounts, 99)!.Id);
        Assert.Equal(1, BizAccountSelector.SelectPreferred(accounts.Take(2))!.Id);
        Assert.Null(BizAccountSelector.SelectPreferred(accounts.Take(1)));
    }

    [Fact]
    public void Session_loss_is_classified_by_its_cause()
    {
        Assert.Equal("parse", SessionLossReason.Classify(new System.Text.Json.JsonException()).Kind);
        Assert.Equal("cancelled", SessionLossReason.Classify(new OperationCanceledException()).Kind);

        var network = SessionLossReason.Classify(
            new HttpRequestException("down", new SocketException((int)SocketError.ConnectionRefused)));
        Assert.Equal("network", network.Kind);
        Assert.Equal("ConnectionRefused", network.SocketError);

        // The fourth argument, a TimeoutException, shows up as firstKind network. Status and the
        // invalid_grant error come from the refresh exception's JSON body, uptime 12 becomes a
        // long, and the null boot uptime leaves its key out.
        var detail = new SessionLossReason(SessionLossReason.PathRecovery, "refresh",
            new OidcTokenRefreshException(400, "{\"error\":\"invalid_grant\"}"), new TimeoutException())
            .ToTelemetryDetail(12, null);
        Assert.Equal("http", detail["kind"]);
        Assert.Equal(400, detail["status"]);
        Assert.Equal("invalid_grant", detail["error"]);
        Assert.Equal("network", detail["firstKind"]);
        Assert.Equal(12L, detail["processUptimeSec"]);
        Assert.False(detail.ContainsKey("bootUptimeSec"));
    }

    [Fact]
    public async Task Tcp_callback_listener_answers_noise_with_400_and_hands_on_the_callback()
    {
        using var listener = TcpLoopbackCallbackListener.Start(0);

        // The noise connection gets a reply line containing 400 and is not handed to AcceptAsync,
        // which still returns the real callback afterwards.
        using (var noise = new TcpClient())
        {
            await noise.ConnectAsync("127.0.0.1", listener.Port);
            var stream = noise.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes("hello\r\n\r\n"));
            var reply = await new StreamReader(stream).ReadLineAsync();
            Assert.Contains("400", reply);
        }

        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", listener.Port);
        await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("GET /callback?code=c1&state=s1 HTTP/1.1\r\nHost: x\r\n\r\n"));
        // Ten seconds keeps a listener that never yields a request from hanging the run.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var request = await listener.AcceptAsync(cts.Token);
        Assert.Equal("c1", request.Query["code"]);
        Assert.Equal("s1", request.Query["state"]);
        request.RespondRedirect("http://127.0.0.1/");
    }
}
