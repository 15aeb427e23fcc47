using System.Text.Json;
using welretec.Services.Tls;

namespace welretec.Services.Telemetry;

/// <summary>
/// 운영 이벤트(LOGIN_FAIL, PRINT_OK, UPDATE_FAIL 등)를 서버로 보낸다.
/// 보내지 못한 이벤트는 로컬 큐(telemetry_queue)에 쌓였다가 주기 전송에서 다시 보낸다.
/// </summary>
public static class PosTelemetry
{
    private const string QueueKey = "telemetry_queue";
    private const string InstallIdKey = "install_id";
    private static readonly TimeSpan BlockingTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan FlushInterval = TimeSpan.FromMinutes(5);
    /// <summary>큐 파일 읽기-수정-쓰기를 한 번에 하나만.</summary>
    private static readonly SemaphoreSlim QueueGate = new(1, 1);
    private static Timer? _flushTimer;

    /// <summary>fire-and-forget — 예외를 던지지 않는다.</summary>
    public static void Report(string evt, Dictionary<string, object?>? detail = null, Models.AccountInfo? account = null)
        => _ = Task.Run(() => SendOrQueueAsync(evt, detail, account));

    /// <summary>종료 직전 등에서 쓰는 동기 전송 — 최대 3초 기다린다.</summary>
    public static void ReportBlocking(string evt, Dictionary<string, object?>? detail = null)
    {
        if (!Task.Run(() => SendOrQueueAsync(evt, detail, null)).Wait(BlockingTimeout))
            AppLogger.Info("Telemetry", $"{evt} timed out");
    }

    /// <summary>큐에 남은 이벤트를 주기적으로 다시 보낸다.</summary>
    public static void StartPeriodicFlush()
        => _flushTimer ??= new Timer(_ => _ = FlushAsync(), null, FlushInterval, FlushInterval);

    /// <summary>보내고, 실패하면 큐에 넣는다. 예외를 던지지 않는다.</summary>
    internal static async Task SendOrQueueAsync(string evt, Dictionary<string, object?>? detail, Models.AccountInfo? account)
    {
        try
        {
            var installId = await new LocalStorageService(null).LoadAsync<string>(InstallIdKey);
            var body = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["installId"] = installId,
                ["event"] = evt,
                ["detail"] = detail,
                ["appVersion"] = AppInfo.Version,
                ["buildId"] = BuildId,
                ["occurredAt"] = DateTime.UtcNow.ToString("o"),
                ["baId"] = account?.CurrentBaId
            });
            if (await TryPostAsync(body)) return;
            AppLogger.Warn("Telemetry", $"{evt} not sent, queued");
            await UpdateQueueAsync(q => q.Add(body));
        }
        catch (Exception ex)
        {
            AppLogger.Error("Telemetry", $"{evt} error: " + ex.Message);
        }
    }

    /// <summary>큐의 이벤트를 순서대로 보내고, 보낸 것만 큐에서 뺀다. 한 건이라도 실패하면 멈춘다.</summary>
    internal static async Task FlushAsync()
    {
        try
        {
            var pending = await new LocalStorageService(null).LoadAsync<List<string>>(QueueKey) ?? new();
            var sent = new List<string>();
            foreach (var body in pending)
            {
                if (!await TryPostAsync(body)) break;
                sent.Add(body);
            }
            if (sent.Count == 0) return;
            await UpdateQueueAsync(q => sent.ForEach(s => q.Remove(s)));
            AppLogger.Info("Telemetry", $"flushed {sent.Count} queued event(s)");
        }
        catch (Exception ex)
        {
            AppLogger.Error("Telemetry", "flush error: " + ex.Message);
        }
    }

    private static async Task<bool> TryPostAsync(string body)
    {
        try
        {
            return (await RawHttpsClient.PostAsync(AppConfig.TelemetryUrl, StaticSecretHeaders(), body)).IsSuccess;
        }
        catch
        {
            return false;
        }
    }

    private static async Task UpdateQueueAsync(Action<List<string>> change)
    {
        await QueueGate.WaitAsync();
        try
        {
            var storage = new LocalStorageService(null);
            var queue = await storage.LoadAsync<List<string>>(QueueKey) ?? new();
            change(queue);
            if (queue.Count == 0) storage.Remove(QueueKey);
            else await storage.SaveAsync(QueueKey, queue);
        }
        finally
        {
            QueueGate.Release();
        }
    }

    /// <summary>User-Agent + X-POS-Key + Content-Type 헤더 (InstallTelemetry 의 INSTALL 과 같다).</summary>
    internal static Dictionary<string, string> StaticSecretHeaders() => new()
    {
        ["User-Agent"] = AppConfig.PosUserAgent,
        ["X-POS-Key"] = AppConfig.PosLogSharedSecret,
        ["X-App-Version"] = AppInfo.Version,
        ["Content-Type"] = "application/json"
    };

    /// <summary>어셈블리 메타데이터 "BuildId" (없으면 null).</summary>
    internal static string? BuildId =>
        System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildId")?.Value;
}
