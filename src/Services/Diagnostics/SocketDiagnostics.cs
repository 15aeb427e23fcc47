/*
 * Counts order-socket connects and keeps the local times of the last connect, disconnect and
 * retry, plus the latest retry count. All of this state sits under one lock and feeds the log
 * snapshot.
 */
namespace welretec.Services.Diagnostics;

/// <summary>주문 소켓의 최근 연결·끊김·재시도 상태 (로그 전송 스냅샷용, 메모리에만).</summary>
public static class SocketDiagnostics
{
    private static readonly object Gate = new();
    private static int _connects;
    private static DateTime? _lastConnected, _lastDisconnected, _lastRetry;
    private static int _lastRetryCount;

    public static void RecordConnected()
    {
        lock (Gate) { _connects++; _lastConnected = DateTime.Now; }
    }

    public static void RecordDisconnected(int retryCount)
    {
        lock (Gate) { _lastDisconnected = DateTime.Now; _lastRetryCount = retryCount; }
    }

    public static void RecordRetry(int retryCount)
    {
        lock (Gate) { _lastRetry = DateTime.Now; _lastRetryCount = retryCount; }
    }

    /// <summary>
    /// A time that was never recorded is null and prints as empty text, e.g. lastRetry= before any
    /// retry.
    /// </summary>
    public static string Describe()
    {
        lock (Gate)
            return $"socket: connects={_connects} lastConnected={_lastConnected:HH:mm:ss} " +
                   $"lastDisconnected={_lastDisconnected:HH:mm:ss} lastRetry={_lastRetry:HH:mm:ss} retryCount={_lastRetryCount}";
    }
}
