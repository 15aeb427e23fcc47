using welretec.Services.Telemetry;

namespace welretec.Services.Diagnostics;

/// <summary>직전 실행의 크래시 정보(크래시 마커 한 줄).</summary>
public sealed record PreviousCrashInfo(string Timestamp, string Source, string Message, string? Activity);

/// <summary>
/// 처리되지 않은 예외를 로그·crash.log·크래시 마커에 남기고, 다음 로그인 때 한 번 보고한다.
/// </summary>
public static class CrashReporter
{
    /// <summary>앱 로그 옆의 crash.log (로그 전송에 실린다).</summary>
    internal static string CrashLogPath => Path.Combine(AppLogger.CurrentLogDir, "crash.log");
    private static string MarkerPath => Path.Combine(AppLogger.CurrentLogDir, "crash.marker");

    /// <summary>AppDomain 의 처리되지 않은 예외와 관찰되지 않은 Task 예외를 받는다.</summary>
    public static void Register()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Handle("AppDomain", e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()));
        TaskScheduler.UnobservedTaskException += (_, e) => Handle("UnobservedTask", e.Exception);
    }

    public static void Handle(string source, Exception ex)
    {
        AppLogger.Error("Crash", $"Unhandled exception ({source})", ex);
        try
        {
            File.AppendAllText(CrashLogPath,
                $"[{DateTime.Now:o}] {AppLogger.FormatException(source, ex)}{Environment.NewLine}");
        }
        catch { // crash.log 쓰기 실패는 무시한다.
        }
        CrashMarker.Write(MarkerPath, source, ex.Message, SessionDiagnostics.LastActivity);
    }

    /// <summary>크래시 마커가 있으면 읽고 지운 뒤 PREVIOUS_CRASH 로 한 번 보고한다. 예외를 던지지 않는다.</summary>
    public static async Task TryReportPreviousCrashAsync(Models.AccountInfo account)
    {
        var (had, info) = CrashMarker.ReadAndConsume(MarkerPath);
        if (!had) return;
        AppLogger.Info("Crash", $"previous crash: {info?.Source} {info?.Message}");
        await PosTelemetry.SendOrQueueAsync("PREVIOUS_CRASH", new Dictionary<string, object?>
        {
            ["ts"] = info?.Timestamp,
            ["source"] = info?.Source,
            ["message"] = info?.Message,
            ["activity"] = info?.Activity
        }, account);
    }
}
