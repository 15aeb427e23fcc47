/*
 * Keeps per-port timing cues in memory for the life of the process. Each port has its last
 * successful open, last completed close and last failed open, plus success and failure counts.
 * Port names are keyed trimmed and case-insensitive. The Record methods and GetSnapshot all go
 * through one lock and swallow their exceptions, so tracking never alters port handling.
 * GetSnapshot also derives the milliseconds since the last completed close, which
 * SerialPortFailureDiagnostics logs with each final open failure.
 */
namespace welretec.Services.Printer;

/// <summary>
/// Process-lifetime, memory-only cue timing for serial-port open failures.
/// Only completed closes are cues; absence of observations is never evidence.
/// </summary>
public static class SerialPortUsageTracker
{
    private static readonly object Sync = new();
    /// <summary>
    /// Keys pass through Normalize, so " com3 " and "COM3" share one entry, and a null name maps to
    /// the empty-string key.
    /// </summary>
    private static readonly Dictionary<string, MutableUsage> ByPort = new(StringComparer.OrdinalIgnoreCase);

    public static void RecordOpenSucceeded(string portName, DateTimeOffset? atUtc = null)
    {
        try
        {
            lock (Sync)
            {
                var usage = GetOrCreate(portName);
                usage.LastOpenSucceededAtUtc = atUtc ?? DateTimeOffset.UtcNow;
                usage.SuccessCount++;
            }
        }
        catch
        {
            // Telemetry must never change serial-port behavior.
        }
    }

    /// <summary>
    /// Stores only the timestamp. Closes are not counted, and a later close overwrites the earlier
    /// one.
    /// </summary>
    public static void RecordCloseCompleted(string portName, DateTimeOffset? atUtc = null)
    {
        try
        {
            lock (Sync)
            {
                var usage = GetOrCreate(portName);
                usage.LastCloseCompletedAtUtc = atUtc ?? DateTimeOffset.UtcNow;
            }
        }
        catch
        {
            // Telemetry must never change serial-port behavior.
        }
    }

    public static void RecordOpenFailed(string portName, DateTimeOffset? atUtc = null)
    {
        try
        {
            lock (Sync)
            {
                var usage = GetOrCreate(portName);
                usage.LastOpenFailedAtUtc = atUtc ?? DateTimeOffset.UtcNow;
                usage.FailureCount++;
            }
        }
        catch
        {
            // Telemetry must never change serial-port behavior.
        }
    }

    /// <summary>
    /// Elapsed time is clamped at zero when nowUtc is earlier than the close. For example, a close
    /// 2,500 ms before now gives 2500. An unknown port yields zero counts and null times. The
    /// snapshot echoes portName as passed, not normalised.
    /// </summary>
    public static SerialPortUsageSnapshot GetSnapshot(string portName, DateTimeOffset? nowUtc = null)
    {
        try
        {
            lock (Sync)
            {
                ByPort.TryGetValue(Normalize(portName), out var usage);
                var now = nowUtc ?? DateTimeOffset.UtcNow;
                long? elapsed = null;
                if (usage?.LastCloseCompletedAtUtc is { } closedAt)
                {
                    elapsed = Math.Max(0L, (long)(now - closedAt).TotalMilliseconds);
                }

                return new SerialPortUsageSnapshot(
                    portName,
                    usage?.LastOpenSucceededAtUtc,
                    usage?.LastCloseCompletedAtUtc,
                    usage?.LastOpenFailedAtUtc,
                    usage?.SuccessCount ?? 0L,
                    usage?.FailureCount ?? 0L,
                    elapsed);
            }
        }
        catch
        {
            return new SerialPortUsageSnapshot(portName, null, null, null, 0L, 0L, null);
        }
    }

    /// <summary>
    /// Not wrapped in try, unlike the Record methods.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (Sync)
        {
            ByPort.Clear();
        }
    }

    /// <summary>
    /// Callers must already hold Sync, because the dictionary is read and written without its own
    /// lock.
    /// </summary>
    private static MutableUsage GetOrCreate(string portName)
    {
        var normalized = Normalize(portName);
        if (!ByPort.TryGetValue(normalized, out var usage))
        {
            usage = new MutableUsage();
            ByPort[normalized] = usage;
        }

        return usage;
    }

    private static string Normalize(string? portName) => portName?.Trim() ?? "";

    /// <summary>
    /// Mutated and read only under Sync; callers receive copies through SerialPortUsageSnapshot.
    /// </summary>
    private sealed class MutableUsage
    {
        public DateTimeOffset? LastOpenSucceededAtUtc { get; set; }
        public DateTimeOffset? LastCloseCompletedAtUtc { get; set; }
        public DateTimeOffset? LastOpenFailedAtUtc { get; set; }
        public long SuccessCount { get; set; }
        public long FailureCount { get; set; }
    }
}
