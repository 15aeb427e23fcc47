/*
 * Sends a help request before login. It reads the tail of the current app log, and of crash.log
 * and the Velopack log when they exist. It adds store name, note, install id, version, build id,
 * OS, machine name and the diagnostics snapshot, serializes all of it to JSON, and posts it with
 * the static secret headers. A missing app log stops the send before any request is made.
 */
using System.Text.Json;
using welretec.Services.Telemetry;
using welretec.Services.Tls;

namespace welretec.Services.Diagnostics;

public enum LogReportResult { Success, NoLogs, Failed }

/// <summary>
/// 로그인 전 도움요청 — 앱 로그·crash.log·Velopack 로그의 꼬리와 환경진단 스냅샷을 공유 비밀 헤더로 보낸다.
/// </summary>
public static class LogReportService
{
    /// <summary>
    /// All three files are cut to the same tail size that the Velopack collector uses by default.
    /// </summary>
    private const int MaxTailBytes = VelopackLogCollector.DefaultMaxBytes;

    /// <summary>앱 로그가 없으면 보내지 않고 NoLogs. 2xx 는 Success, 그 외·예외는 Failed.</summary>
    public static async Task<LogReportResult> SendUnauthenticatedAsync(string storeName, string note)
    {
        try
        {
            var appLogPath = AppLogger.CurrentLogPath;
            var appLog = VelopackLogCollector.TryReadTail(appLogPath, MaxTailBytes);
            if (appLog == null)
            {
                AppLogger.Warn("LogReport", "보낼 앱 로그 없음: " + appLogPath);
                return LogReportResult.NoLogs;
            }
            var files = new List<Dictionary<string, string>> { Entry(Path.GetFileName(appLogPath), appLog) };
            if (VelopackLogCollector.TryReadTail(CrashReporter.CrashLogPath, MaxTailBytes) is { } crash)
                files.Add(Entry("crash.log", crash));
            if (VelopackLogCollector.Collect() is { } velopack)
                files.Add(Entry(velopack.EntryName, velopack.Text));

            // installId is read through a new LocalStorageService with the default folder; a
            // missing or unreadable file makes it null in the JSON.
            var body = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["storeName"] = storeName,
                ["note"] = note,
                ["installId"] = await new LocalStorageService(null).LoadAsync<string>("install_id"),
                ["appVersion"] = AppInfo.Version,
                ["buildId"] = PosTelemetry.BuildId,
                ["os"] = Environment.OSVersion.ToString(),
                ["machineName"] = Environment.MachineName,
                ["snapshot"] = DiagnosticsSnapshot.Build(),
                ["files"] = files
            });
            // Task.Run starts the raw HTTPS post on the thread pool rather than on the caller's
            // context.
            var res = await Task.Run(() =>
                RawHttpsClient.PostAsync(AppConfig.LogReportUrl, PosTelemetry.StaticSecretHeaders(), body));
            AppLogger.Info("LogReport", res.IsSuccess ? "log report sent" : $"log report failed HTTP {res.StatusCode}");
            return res.IsSuccess ? LogReportResult.Success : LogReportResult.Failed;
        }
        catch (Exception ex)
        {
            AppLogger.Error("LogReport", "log report error: " + ex.Message);
            return LogReportResult.Failed;
        }
    }

    /// <summary>
    /// Each file becomes an object with name and content keys inside the files array.
    /// </summary>
    private static Dictionary<string, string> Entry(string name, string content)
        => new() { ["name"] = name, ["content"] = content };
}
