/*
 * Sends a help request for the Other problem through the real unauthenticated sender, then reads
 * back from the stub server's record of received requests and checks the store name and the note
 * in the posted body. A random marker is logged first and appended to the note, so the test can
 * pick its own request out of everything the shared server has recorded.
 */
using System.Text.Json;
using welretec.Services;
using welretec.Services.Diagnostics;
using welretec.ViewModels.Help;

namespace welretec.Tests.Help;

/// <summary>The pre-login help request sent through HelpRequestViewModel, as LoginViewModel wires it.</summary>
[Collection("server")]
public class HelpRequestTests
{
    private readonly StubServerFixture _server;

    public HelpRequestTests(StubServerFixture server) => _server = server;

    [Fact]
    public async Task Help_request_reaches_the_server_with_the_store_name_and_the_built_note()
    {
        // The GUID makes this request's body unique, since other tests in the server collection
        // send log reports to the same stub.
        var marker = Guid.NewGuid().ToString();
        AppLogger.Info("Test", "before help request " + marker);
        var vm = new HelpRequestViewModel(requiresStoreName: true, send: LogReportService.SendUnauthenticatedAsync);

        vm.Open();
        vm.SelectProblemCommand.Execute(HelpProblem.Other);
        vm.StoreName = "  테스트 매장 ";
        vm.Note = " 화면이 멈춰요 " + marker;
        await vm.SubmitCommand.ExecuteAsync(null);

        Assert.Equal(HelpStep.Submitted, vm.Step);
        using var http = new HttpClient();
        using var doc = JsonDocument.Parse(await http.GetStringAsync(_server.Url + "/stub/received"));
        var received = Assert.Single(doc.RootElement.EnumerateArray(), r =>
            r.GetProperty("path").GetString() == "/pickup-merchant/api/v1/pos/log-report"
            && r.GetProperty("body").GetString()!.Contains(marker));
        var body = JsonDocument.Parse(received.GetProperty("body").GetString()!).RootElement;
        Assert.Equal("테스트 매장", body.GetProperty("storeName").GetString());
        Assert.Equal(
            Lines("문제 유형: 그 외 다른 문제가 있어요", "", "문제 상황:", "화면이 멈춰요 " + marker),
            body.GetProperty("note").GetString());
    }

    /// <summary>
    /// Ends every line, the last included, with Environment.NewLine: Lines("a", "") gives "a" + NL
    /// + NL, which is the form the built note takes on any platform.
    /// </summary>
    internal static string Lines(params string[] lines)
        => string.Concat(lines.Select(l => l + Environment.NewLine));
}
