using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using welretec.Models;
using welretec.Services;
using welretec.Services.Diagnostics;
using welretec.Services.Telemetry;

namespace welretec.Tests.Diagnostics;

[Collection("server")]
public class ReportingTests
{
    private readonly StubServerFixture _server;

    public ReportingTests(StubServerFixture server) => _server = server;

    /// <summary>Bodies the stand-in received on /pos/{kind} that contain the marker (other tests post too).</summary>
    private async Task<List<JsonElement>> ReceivedAsync(string kind, string marker)
    {
        using var http = new HttpClient();
        // Each record holds the path, the headers and the body as a string. Clone keeps the
        // matches usable after doc is disposed.
        using var doc = JsonDocument.Parse(await http.GetStringAsync(_server.Url + "/stub/received"));
        return doc.RootElement.EnumerateArray()
            .Where(r => r.GetProperty("path").GetString() == "/pickup-merchant/api/v1/pos/" + kind
                        && r.GetProperty("body").GetString()!.Contains(marker))
            .Select(r => r.Clone())
            .ToList();
    }

    /// <summary>
    /// The body was recorded as text, so it is parsed again to read its fields.
    /// </summary>
    private static JsonElement Body(JsonElement received)
        => JsonDocument.Parse(received.GetProperty("body").GetString()!).RootElement;

    [Fact]
    public async Task Help_request_sends_the_note_and_the_app_log_tail()
    {
        var marker = Guid.NewGuid().ToString();
        AppLogger.Info("Test", "before help request " + marker);

        var result = await LogReportService.SendUnauthenticatedAsync("테스트 매장", "프린터가 안 돼요 " + marker);

        Assert.Equal(LogReportResult.Success, result);
        // Single proves that exactly one report carried this marker.
        var received = Assert.Single(await ReceivedAsync("log-report", marker));
        Assert.True(received.GetProperty("headers").TryGetProperty("X-App-Version", out _));
        var body = Body(received);
        Assert.Equal("테스트 매장", body.GetProperty("storeName").GetString());
        Assert.Equal("프린터가 안 돼요 " + marker, body.GetProperty("note").GetString());
        // The first attached file is today's app log, so it holds the line logged just before the
        // request.
        var appLog = body.GetProperty("files")[0];
        Assert.Equal(Path.GetFileName(AppLogger.CurrentLogPath), appLog.GetProperty("name").GetString());
        Assert.Contains("before help request " + marker, appLog.GetProperty("content").GetString());
        Assert.Contains("privilege=", body.GetProperty("snapshot").GetString());
    }

    [Fact]
    public async Task Event_that_cannot_be_sent_is_queued_and_sent_once_by_the_flush()
    {
        var marker = Guid.NewGuid().ToString();
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        Environment.SetEnvironmentVariable("POS_SERVER_URL", $"http://127.0.0.1:{port}");
        try { PosTelemetry.ReportBlocking("TEST_QUEUED", new Dictionary<string, object?> { ["marker"] = marker }); }
        finally { Environment.SetEnvironmentVariable("POS_SERVER_URL", _server.Url); }
        Assert.Empty(await ReceivedAsync("telemetry", marker));

        // Two flushes: the first delivers the queued event and the second must not send it again,
        // which Single checks.
        await PosTelemetry.FlushAsync();
        await PosTelemetry.FlushAsync();

        var body = Body(Assert.Single(await ReceivedAsync("telemetry", marker)));
        Assert.Equal("TEST_QUEUED", body.GetProperty("event").GetString());
        Assert.Equal(marker, body.GetProperty("detail").GetProperty("marker").GetString());
        Assert.EndsWith("Z", body.GetProperty("occurredAt").GetString());
    }

    [Fact]
    public async Task Crash_is_reported_once_after_the_next_login()
    {
        var marker = Guid.NewGuid().ToString();
        // The recorded activity and the handled exception make up the crash. The first report
        // after login sends PREVIOUS_CRASH with the account's baId, and the second sends nothing.
        SessionDiagnostics.RecordActivity("screen " + marker);
        CrashReporter.Handle("UIThread", new InvalidOperationException("boom " + marker));
        var account = new AccountInfo { BusinessUserToken = "t", CurrentBaId = 7001 };

        await CrashReporter.TryReportPreviousCrashAsync(account);
        await CrashReporter.TryReportPreviousCrashAsync(account);

        var body = Body(Assert.Single(await ReceivedAsync("telemetry", marker)));
        Assert.Equal("PREVIOUS_CRASH", body.GetProperty("event").GetString());
        var detail = body.GetProperty("detail");
        Assert.Equal("UIThread", detail.GetProperty("source").GetString());
        Assert.Equal("boom " + marker, detail.GetProperty("message").GetString());
        Assert.EndsWith("screen " + marker, detail.GetProperty("activity").GetString());
        Assert.Equal(7001, body.GetProperty("baId").GetInt64());
    }
}
