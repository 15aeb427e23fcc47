/*
 * Records recent user activities and login attempts in two in-memory queues under one lock. Each
 * queue holds at most 50 timestamped entries and drops the oldest first. LastActivity feeds crash
 * markers and Describe feeds log uploads. RecordLogin stamps the UTC time and also adds a login
 * activity.
 */
namespace welretec.Services.Diagnostics;

public sealed record LoginAttemptInfo(string? ObnelorUserId, long? BusinessUserId, int? AccountCount, string Outcome);

/// <summary>
/// 최근 사용자 활동·로그인 시도를 메모리에 남긴다. 크래시 마커와 로그 전송이 읽는다.
/// </summary>
public static class SessionDiagnostics
{
    private const int MaxEntries = 50;
    private static readonly object Gate = new();
    private static readonly Queue<string> Activities = new();
    private static readonly Queue<string> LoginAttempts = new();

    public static DateTime? LastLoginUtc { get; private set; }

    public static string? LastActivity
    {
        get { lock (Gate) return Activities.LastOrDefault(); }
    }

    public static void RecordActivity(string activity) => Add(Activities, activity);

    /// <summary>
    /// Null fields print as ?, e.g. accounts=? when the account count is unknown.
    /// </summary>
    public static void RecordLoginAttempt(LoginAttemptInfo info)
        => Add(LoginAttempts,
            $"{info.Outcome} obnelorUserId={info.ObnelorUserId ?? "?"} businessUserId={info.BusinessUserId?.ToString() ?? "?"} accounts={info.AccountCount?.ToString() ?? "?"}");

    public static void RecordLogin()
    {
        LastLoginUtc = DateTime.UtcNow;
        RecordActivity("login");
    }

    /// <summary>로그 전송용 요약: 마지막 로그인, 최근 로그인 시도, 최근 활동.</summary>
    public static string Describe()
    {
        lock (Gate)
        {
            return $"lastLogin={LastLoginUtc?.ToString("o") ?? "-"}\n"
                   + "loginAttempts:\n  " + string.Join("\n  ", LoginAttempts) + "\n"
                   + "activities:\n  " + string.Join("\n  ", Activities);
        }
    }

    private static void Add(Queue<string> queue, string text)
    {
        lock (Gate)
        {
            // Entries carry local HH:mm:ss time, while lastLogin prints in UTC round-trip format.
            // The 51st entry pushes out the oldest.
            queue.Enqueue($"{DateTime.Now:HH:mm:ss} {text}");
            while (queue.Count > MaxEntries) queue.Dequeue();
        }
    }
}
