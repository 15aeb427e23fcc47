/*
 * Builds one best-effort error log entry when a serial port finally fails to open, and hands a
 * compact record to PrinterDiagnostics. It combines three sources: per-port usage counters from
 * SerialPortUsageTracker, a Windows-only platform snapshot, and the configured printer slots. The
 * platform snapshot holds the port list, the port's friendly name and a process inventory.
 * CollectPlatformSnapshotAsync runs the port/process lookup and the friendly-name lookup together
 * and keeps whatever finished within a wait limit. Process names are matched against keywords to
 * mark likely port users. Every stage catches its own exceptions, so a diagnostics problem never
 * reaches the print path.
 */
using System.Diagnostics;
using welretec.Models;
using welretec.Services.Diagnostics;

namespace welretec.Services.Printer;

internal static class SerialPortFailureDiagnostics
{
    /// <summary>
    /// Used as the wait limit for platform collection and echoed in the log as callerWaitLimitMs,
    /// so the logged elapsed time can be compared with it.
    /// </summary>
    internal const int CollectionTimeoutMs = 1800;
    /// <summary>
    /// The factory runs CollectPortAndProcess synchronously and wraps its result in an
    /// already-completed task.
    /// </summary>
    private static readonly SharedDiagnosticTask<PortAndProcessSnapshot> PortAndProcess =
        new(() => Task.FromResult(CollectPortAndProcess()));

    /// <summary>
    /// Matched as case-insensitive substrings, so short keywords such as "com" or "order" also hit
    /// longer unrelated names. A match is only a hint; the log labels these entries "candidate, not
    /// proof".
    /// </summary>
    private static readonly string[] CandidateKeywords =
    [
        "pos",
        "print",
        "spool",
        "serial",
        "com",
        "usb",
        "ftdi",
        "prolific",
        "ch34",
        "cp210",
        "silabs",
        "escpos",
        "receipt",
        "kiosk",
        "order",
        "driver",
        "monitor",
        "agent"
    ];

    internal static async Task LogFinalOpenFailureAsync(
        string portName,
        IReadOnlyList<PrinterSettings> slots,
        Func<PrinterSettings, bool> printTypeEnabled,
        SerialPortOpenFailureInfo finalFailure,
        string retryResult)
    {
        try
        {
            // The stopwatch starts before any collection, so elapsedMs in the log covers the usage
            // read, the platform wait and the formatting.
            var started = Stopwatch.StartNew();
            var occurredAt = DateTimeOffset.UtcNow;
            // The usage snapshot uses the same occurredAt as the failure record, so
            // msSinceLastSuccessfulClose is measured at the instant the failure is stamped.
            var usage = SerialPortUsageTracker.GetSnapshot(portName, occurredAt);
            var platformSnapshot = await CollectPlatformSnapshotAsync(portName, CollectionTimeoutMs);
            // This is null when the port list is missing: on non-Windows, after a timeout, or when
            // enumeration failed. Otherwise it is a case-insensitive membership test, so "com3"
            // matches "COM3".
            bool? targetPresent = platformSnapshot.Ports?.Any(p => string.Equals(p, portName, StringComparison.OrdinalIgnoreCase));
            try
            {
                // This sits in its own try so that a failing recorder still lets the text log
                // below be written.
                PrinterDiagnostics.RecordOpenFailure(new PrinterOpenFailureRecord(
                    occurredAt,
                    portName,
                    finalFailure.Label,
                    finalFailure.Win32Code,
                    usage.LastSuccessfulCloseElapsedMs,
                    targetPresent,
                    retryResult));
            }
            catch
            {
                // Shared diagnostics are telemetry only and must not affect the physical print attempt.
            }

            var portsText = platformSnapshot.Ports is null ? "unavailable" : JoinOrNone(platformSnapshot.Ports);
            var friendlyName = platformSnapshot.FriendlyName ?? "unavailable";
            // Presence is turned into a hint. A port that is listed points to a busy port, access
            // denied or driver state; a port that is not listed points to removal or a driver
            // reset; an unknown list gives "unknown".
            var stateHint = targetPresent is null
                ? "unknown"
                : targetPresent.Value
                    ? "port-present; busy/access-denied-or-driver-state"
                    : "device-removed-or-driver-reset";
            var processNames = platformSnapshot.ProcessInventory?.AllNamesWithCounts ?? "unavailable";
            var processCandidates = platformSnapshot.ProcessInventory?.Candidates ?? "unavailable";
            var selfProcess = platformSnapshot.ProcessInventory?.SelfProcess ?? "unavailable";
            // A snapshot that fell into CollectPlatformSnapshotAsync's catch has TimedOut false,
            // so it is reported as "complete" even though its fields are null.
            var collection = !platformSnapshot.IsWindows
                ? "non-windows-skipped"
                : platformSnapshot.TimedOut
                    ? "partial-timeout"
                    : "complete";

            var lines = new List<string>
            {
                "Serial port final open failure diagnostics (best-effort)",
                $"  target={OneLine(portName)}; {finalFailure.ToLogSummary()}",
                $"  retry={OneLine(retryResult)}",
                $"  usage=lastOpenSuccessUtc={FormatTime(usage.LastOpenSucceededAtUtc)}, " +
                $"lastSuccessfulCloseUtc={FormatTime(usage.LastCloseCompletedAtUtc)}, " +
                $"lastFailureUtc={FormatTime(usage.LastOpenFailedAtUtc)}, " +
                $"successCount={usage.SuccessCount}, failureCount={usage.FailureCount}, " +
                $"msSinceLastSuccessfulClose={FormatNullable(usage.LastSuccessfulCloseElapsedMs)}",
                $"  ports=[{portsText}]; targetPresent={FormatNullable(targetPresent)}; " +
                $"deviceStateHint={stateHint}; friendlyName={OneLine(friendlyName)}",
                $"  slots=[{FormatSlots(slots, printTypeEnabled)}]",
                $"  processNames=[{processNames}]",
                $"  processCandidates(candidate, not proof)=[{processCandidates}]",
                $"  selfProcess={selfProcess}",
                $"  collection={collection}; elapsedMs={started.ElapsedMilliseconds}; " +
                $"callerWaitLimitMs={CollectionTimeoutMs}"
            };
            // All fields are joined into one error entry so the diagnostics for a failure stay
            // together in the log.
            AppLogger.Error("Printer", string.Join(Environment.NewLine, lines), null);
        }
        catch
        {
            // Diagnostics must never fail a print path or kiosk flow.
        }
    }

    /// <summary>
    /// Returns immediately with NonWindows off Windows. Otherwise it waits at most timeoutMs for
    /// both lookups and keeps the results of those that completed successfully. TimedOut is set
    /// only when the delay won the race.
    /// </summary>
    internal static async Task<SerialFailurePlatformSnapshot> CollectPlatformSnapshotAsync(
        string portName,
        int timeoutMs)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                return SerialFailurePlatformSnapshot.NonWindows;
            }

            var portAndProcessTask = PortAndProcess.GetAsync();
            var friendlyNameTask = CollectFriendlyNameAsync(portName);
            var all = Task.WhenAll(portAndProcessTask, friendlyNameTask);
            // Math.Max keeps a zero or negative limit from reaching Task.Delay. For example, 0 or
            // -5 becomes a 1 ms wait.
            var completed = await Task.WhenAny(all, Task.Delay(Math.Max(1, timeoutMs)));
            // Lookups still pending after the delay are not cancelled here; their results are
            // simply not used. A faulted lookup gives null fields just like an unfinished one.
            var portAndProcess = portAndProcessTask.IsCompletedSuccessfully
                ? portAndProcessTask.Result
                : new PortAndProcessSnapshot(null, null);
            var friendlyName = friendlyNameTask.IsCompletedSuccessfully
                ? friendlyNameTask.Result
                : null;
            return new SerialFailurePlatformSnapshot(
                true,
                !ReferenceEquals(completed, all),
                portAndProcess.Ports,
                friendlyName,
                portAndProcess.ProcessInventory);
        }
        catch
        {
            // Any unexpected failure still reports Windows with no timeout and all data absent.
            return new SerialFailurePlatformSnapshot(true, false, null, null, null);
        }
    }

    /// <summary>
    /// Keeps the keyword matches, removes case-insensitive duplicates and sorts them. For example,
    /// ["POS_Agent", "pos_agent", "notepad"] gives ["POS_Agent"], because Distinct keeps the first
    /// spelling it sees.
    /// </summary>
    internal static IReadOnlyList<string> FilterCandidateProcessNames(IEnumerable<string> processNames)
    {
        return processNames
            .Where(IsCandidateProcessName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool IsCandidateProcessName(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
        {
            return false;
        }

        // Any one keyword anywhere in the name is enough to return true.
        return CandidateKeywords.Any(keyword =>
            processName.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The port list and the process inventory are collected independently. A failure in one leaves
    /// that field null and keeps the other.
    /// </summary>
    private static PortAndProcessSnapshot CollectPortAndProcess()
    {
        IReadOnlyList<string>? ports = null;
        ProcessInventorySnapshot? inventory = null;
        try
        {
            ports = System.IO.Ports.SerialPort.GetPortNames()
                .OrderBy(port => port, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            // Keep the rest of the read-only snapshot.
        }

        try
        {
            inventory = CollectProcessInventory();
        }
        catch
        {
            // Process APIs can be unavailable under Windows 7 + .NET 6 runtime constraints.
        }

        return new PortAndProcessSnapshot(ports, inventory);
    }

    /// <summary>
    /// The lookup of port name to friendly name is exact, using whatever comparer ComPortNames'
    /// dictionary uses. A missing key or any exception gives null, which is logged as
    /// "unavailable".
    /// </summary>
    private static async Task<string?> CollectFriendlyNameAsync(string portName)
    {
        try
        {
            var names = await ComPortNames.GetFriendlyNamesAsync().ConfigureAwait(false);
            return names.TryGetValue(portName, out var value) ? value : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Records the current process id first so it can flag its own entry. It then inspects every
    /// running process in a separate try, so one process that exits or is denied only loses its own
    /// entry. It disposes every Process object in finally. The three results are formatted strings,
    /// not live data.
    /// </summary>
    private static ProcessInventorySnapshot CollectProcessInventory()
    {
        var entries = new List<ProcessEntry>();
        int? self = null;
        try
        {
            using var current = Process.GetCurrentProcess();
            self = current.Id;
        }
        catch
        {
            // The read-only self marker is optional.
        }

        Process[] processes;
        try
        {
            processes = Process.GetProcesses();
        }
        catch
        {
            // If the process list cannot be read at all, all three fields are "unavailable",
            // including the self entry even when its id was known.
            return new ProcessInventorySnapshot("unavailable", "unavailable", "unavailable");
        }

        foreach (var process in processes)
        {
            try
            {
                var name = OneLine(process.ProcessName);
                DateTime? startedAt = null;
                try
                {
                    startedAt = process.StartTime;
                }
                catch
                {
                    // Access-denied or exited process; name alone is still useful.
                }

                // Reading ProcessName or Id can throw for a process that already exited. The outer
                // catch then drops that entry, but the object is still disposed.
                entries.Add(new ProcessEntry(name, process.Id, startedAt, process.Id == self));
            }
            catch
            {
                // The process can exit between enumeration and inspection.
            }
            finally
            {
                try
                {
                    process.Dispose();
                }
                catch
                {
                    // Best-effort native handle release only.
                }
            }
        }

        // Groups names case-insensitively and shows counts. For example, three "svchost" entries
        // become "svchost(x3)". Each group keeps the casing of its first entry. The query is lazy
        // and runs inside JoinOrNone.
        var allNames = entries
            .GroupBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Count() == 1 ? group.Key : $"{group.Key}(x{group.Count()})");
        // Candidate names that appear more than once stay as separate rows, ordered by name and
        // then by pid, so each instance's pid and start time are visible.
        var candidates = entries
            .Where(entry => IsCandidateProcessName(entry.Name))
            .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Pid)
            .Select(FormatProcessEntry);
        var selfEntry = entries.FirstOrDefault(entry => entry.IsSelf);
        return new ProcessInventorySnapshot(
            JoinOrNone(allNames),
            JoinOrNone(candidates),
            selfEntry is null ? "unavailable" : FormatProcessEntry(selfEntry));
    }

    /// <summary>
    /// Omits the start time when it could not be read. For example, a self entry named posagent
    /// with pid 42 and no start time gives "posagent(pid=42,self=true)".
    /// </summary>
    private static string FormatProcessEntry(ProcessEntry entry)
    {
        var startedAt = entry.StartedAt is { } value
            ? $",started={value:o}"
            : "";
        var self = entry.IsSelf ? ",self=true" : "";
        return $"{entry.Name}(pid={entry.Pid}{startedAt}{self})";
    }

    /// <summary>
    /// A throwing callback only blanks that slot's printTypeEnabled to "n/a". An exception while
    /// enumerating slots or reading slot properties replaces the whole list with "unavailable". The
    /// outer try catches it because string.Join runs the Select inside it.
    /// </summary>
    private static string FormatSlots(
        IReadOnlyList<PrinterSettings> slots,
        Func<PrinterSettings, bool> printTypeEnabled)
    {
        try
        {
            return string.Join("; ", slots.Select((slot, index) =>
            {
                bool? enabled = null;
                try
                {
                    enabled = printTypeEnabled(slot);
                }
                catch
                {
                    // A test callback or defensive settings provider may throw; keep the row.
                }

                return $"index={index},type={OneLine(slot.Type)},port={OneLine(slot.Name)}," +
                    $"baud={slot.BaudRate},active={slot.Active},printTypeEnabled={FormatNullable(enabled)}";
            }));
        }
        catch
        {
            return "unavailable";
        }
    }

    private static string FormatTime(DateTimeOffset? value) => value?.ToString("o") ?? "n/a";

    private static string FormatNullable(long? value) => value?.ToString() ?? "n/a";

    /// <summary>
    /// Lower-casing keeps the log's boolean spelling consistent, so True becomes "true".
    /// </summary>
    private static string FormatNullable(bool? value) => value?.ToString().ToLowerInvariant() ?? "n/a";

    /// <summary>
    /// Materialising the sequence here runs any lazy query passed in. An empty result gives "none",
    /// which stays distinct from "unavailable", the marker for data that could not be collected.
    /// </summary>
    private static string JoinOrNone(IEnumerable<string> values)
    {
        var list = values.ToList();
        return list.Count == 0 ? "none" : string.Join(", ", list);
    }

    /// <summary>
    /// Escapes CR and LF so a value cannot break the log entry's line layout. Null becomes an empty
    /// string.
    /// </summary>
    private static string OneLine(string value) =>
        (value ?? "").Replace("\r", "\\r", StringComparison.Ordinal)
                    .Replace("\n", "\\n", StringComparison.Ordinal);

    /// <summary>
    /// Either property is null when that half of the collection failed.
    /// </summary>
    private sealed class PortAndProcessSnapshot
    {
        public PortAndProcessSnapshot(
            IReadOnlyList<string>? ports,
            ProcessInventorySnapshot? processInventory)
        {
            Ports = ports;
            ProcessInventory = processInventory;
        }

        public IReadOnlyList<string>? Ports { get; }
        public ProcessInventorySnapshot? ProcessInventory { get; }
    }

    private sealed class ProcessEntry
    {
        public ProcessEntry(string name, int pid, DateTime? startedAt, bool isSelf)
        {
            Name = name;
            Pid = pid;
            StartedAt = startedAt;
            IsSelf = isSelf;
        }

        public string Name { get; }
        public int Pid { get; }
        public DateTime? StartedAt { get; }
        public bool IsSelf { get; }
    }
}

/// <summary>
/// Platform data for one failure. IsWindows is false only for NonWindows, and any of the three data
/// fields may be null when unavailable.
/// </summary>
internal sealed class SerialFailurePlatformSnapshot
{
    public SerialFailurePlatformSnapshot(
        bool isWindows,
        bool timedOut,
        IReadOnlyList<string>? ports,
        string? friendlyName,
        ProcessInventorySnapshot? processInventory)
    {
        IsWindows = isWindows;
        TimedOut = timedOut;
        Ports = ports;
        FriendlyName = friendlyName;
        ProcessInventory = processInventory;
    }

    /// <summary>
    /// A single shared instance is used for every non-Windows call.
    /// </summary>
    public static SerialFailurePlatformSnapshot NonWindows { get; } = new(false, false, null, null, null);

    public bool IsWindows { get; }
    public bool TimedOut { get; }
    public IReadOnlyList<string>? Ports { get; }
    public string? FriendlyName { get; }
    public ProcessInventorySnapshot? ProcessInventory { get; }
}

/// <summary>
/// Holds preformatted text fields. Each field is "unavailable" when it could not be collected and
/// "none" when the list was empty.
/// </summary>
internal sealed class ProcessInventorySnapshot
{
    public ProcessInventorySnapshot(
        string allNamesWithCounts,
        string candidates,
        string selfProcess)
    {
        AllNamesWithCounts = allNamesWithCounts;
        Candidates = candidates;
        SelfProcess = selfProcess;
    }

    public string AllNamesWithCounts { get; }
    public string Candidates { get; }
    public string SelfProcess { get; }
}
