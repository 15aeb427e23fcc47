/*
 * Keeps the latest printer slot summary, test result and final port-open failure in static fields
 * for the log snapshot. Each update replaces the previous value, and nothing is written to disk.
 */
using welretec.Models;

namespace welretec.Services.Diagnostics;

/// <summary>시리얼 포트 최종 열기 실패 한 건.</summary>
public sealed record PrinterOpenFailureRecord(
    DateTimeOffset OccurredAt, string PortName, string Label, int? Win32Code,
    long? MsSinceLastSuccessfulClose, bool? TargetPresent, string RetryResult);

/// <summary>프린터 슬롯 설정·마지막 테스트 결과·마지막 열기 실패 (로그 전송 스냅샷용, 메모리에만).</summary>
public static class PrinterDiagnostics
{
    private static string _slots = "-";
    private static string _lastTest = "-";
    private static PrinterOpenFailureRecord? _lastOpenFailure;

    /// <summary>
    /// Slots are numbered from 1 in the order given. An empty name prints as -, and the baud rate
    /// follows @.
    /// </summary>
    public static void UpdateFromSettings(IEnumerable<PrinterSettings> slots)
        => _slots = string.Join(", ", slots.Select((s, i) =>
            $"#{i + 1} {s.Type}:{(s.Name.Length > 0 ? s.Name : "-")}@{s.BaudRate} active={s.Active}"));

    public static void RecordTestResult(string result) => _lastTest = $"{DateTime.Now:HH:mm:ss} {result}";

    public static void RecordOpenFailure(PrinterOpenFailureRecord record) => _lastOpenFailure = record;

    public static string Describe()
    {
        var f = _lastOpenFailure;
        // A null code, elapsed time or flag prints as empty text after its key, e.g. win32= when
        // no Win32 code was captured.
        var failure = f == null ? "-"
            : $"{f.OccurredAt.ToLocalTime():HH:mm:ss} {f.PortName} {f.Label} win32={f.Win32Code} " +
              $"msSinceClose={f.MsSinceLastSuccessfulClose} present={f.TargetPresent} retry={f.RetryResult}";
        return $"printer: slots=[{_slots}]\n  lastTest={_lastTest}\n  lastOpenFailure={failure}";
    }
}
