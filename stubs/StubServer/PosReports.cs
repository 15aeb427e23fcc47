// Stand-in for the POS reporting endpoints (telemetry, lifecycle, shutdown, log report) and the update
// server (update-meta.json, and the Velopack feed of the --updates-dir folder). Not the real services:
// requests are only recorded.
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

namespace StubServer;

/// <summary>One request the program posted: its path, the headers it sent and its body.</summary>
public sealed record ReceivedReport(string Path, Dictionary<string, string> Headers, string Body);

public static class PosReports
{
    private static readonly string[] RecordedHeaders =
        ["X-POS-Key", "X-App-Version", "X-BUSINESS-USER-TOKEN", "Account-Id", "Content-Type"];

    public static void Map(WebApplication app, StubState state)
    {
        var received = new List<ReceivedReport>();

        foreach (var kind in new[] { "telemetry", "lifecycle", "shutdown", "log-report" })
        {
            app.MapPost("/pickup-merchant/api/v1/pos/" + kind, async (HttpRequest req) =>
            {
                var body = await new StreamReader(req.Body).ReadToEndAsync();
                var headers = RecordedHeaders.Where(h => req.Headers.ContainsKey(h))
                    .ToDictionary(h => h, h => req.Headers[h].ToString());
                lock (received) received.Add(new ReceivedReport(req.Path, headers, body));
                return Results.Json(new { });
            });
        }

        // Everything posted above, in order.
        app.MapGet("/stub/received", () =>
        {
            lock (received) return Results.Json(received.ToArray());
        });

        // AppConfig.UpdateChannelUrl + "/update-meta.json", for either channel folder.
        app.MapGet("/updates/{arch:regex(^x(64|86)$)}/update-meta.json",
            () => Results.Json(state.Section<JsonElement>("updateMeta")));

        // The files of the --updates-dir folder (vpk pack's output, created if missing) under either
        // channel folder.
        if (app.Configuration["updates-dir"] is { } updatesDir)
        {
            var files = new PhysicalFileProvider(Directory.CreateDirectory(updatesDir).FullName);
            app.MapGet("/updates/{arch:regex(^x(64|86)$)}/{file}", (string file) =>
                files.GetFileInfo(file) is { Exists: true, IsDirectory: false, PhysicalPath: { } path }
                    ? Results.File(path, "application/octet-stream")
                    : Results.NotFound());
        }
    }
}
