/*
 * Writes timestamped log lines to the console and to a per-day file in a logs folder under local
 * application data. The static constructor creates the folder, picks today's file and prunes old
 * files. Info, Warn and Error all funnel into Write. Write prints the line, then under a lock
 * switches to a new file if the local date has changed and appends to it. When Error gets an
 * exception, FormatException expands the exception chain first.
 */
using System;
using System.IO;
using System.Text;

namespace welretec.Services;

public static class AppLogger
{
    /// <summary>
    /// Guards _logPath, _currentDate and the append, so rotation and writes from different threads
    /// do not interleave.
    /// </summary>
    private static readonly object Lock = new();
    private static readonly string LogDir;
    private static string _logPath;
    private static string _currentDate;

    /// <summary>
    /// Runs once before the first member use; CreateDirectory does nothing if the folder already
    /// exists.
    /// </summary>
    static AppLogger()
    {
        LogDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObnelorPos", "logs");
        Directory.CreateDirectory(LogDir);

        // Files are named app-yyyy-MM-dd.log by local date, which is the pattern that PruneOldLogs
        // later matches.
        _currentDate = DateTime.Now.ToString("yyyy-MM-dd");
        _logPath = System.IO.Path.Combine(LogDir, $"app-{_currentDate}.log");
        PruneOldLogs();
    }

    public static void Info(string tag, string message) => Write("INFO", tag, message);
    public static void Warn(string tag, string message) => Write("WARN", tag, message);
    public static void Error(string tag, string message, Exception? ex = null)
    {
        if (ex == null)
        {
            Write("ERROR", tag, message);
        }
        else
        {
            Write("ERROR", tag, FormatException(message, ex));
        }
    }

    // 예외 체인(InnerException + AggregateException.InnerExceptions 전체 펼침)과 스택 트레이스를
    // 포함한 로그 메시지를 만든다:
    //   "<message>\n  Type: msg\n  → Type2: msg2\n  StackTrace: ...\n  → StackTrace (Type2): ..."
    internal static string FormatException(string message, Exception ex)
    {
        var sb = new StringBuilder();
        sb.Append(message);

        sb.Append("\n  ").Append(ex.GetType().FullName).Append(": ").Append(ex.Message);
        foreach (var inner in EnumerateInner(ex))
        {
            sb.Append("\n  → ").Append(inner.GetType().FullName).Append(": ").Append(inner.Message);
        }

        sb.Append("\n  StackTrace: ").Append(ex.StackTrace);
        foreach (var inner in EnumerateInner(ex))
        {
            // Inner exceptions that were never thrown have no stack trace and are skipped.
            if (!string.IsNullOrEmpty(inner.StackTrace))
                sb.Append("\n  → StackTrace (").Append(inner.GetType().FullName).Append("): ").Append(inner.StackTrace);
        }

        return sb.ToString();
    }

    /// <summary>
    /// For an AggregateException, Flatten lists every non-aggregate inner exception, and each one
    /// is followed by its own InnerException chain through the recursive call. For example, an
    /// aggregate holding A, where A wraps B, yields A then B. Otherwise the method simply walks the
    /// InnerException chain.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Exception> EnumerateInner(Exception ex)
    {
        if (ex is AggregateException agg)
        {
            foreach (var flattened in agg.Flatten().InnerExceptions)
            {
                yield return flattened;
                foreach (var deeper in EnumerateInner(flattened)) yield return deeper;
            }
        }
        else
        {
            var inner = ex.InnerException;
            while (inner != null)
            {
                yield return inner;
                inner = inner.InnerException;
            }
        }
    }

    public static string CurrentLogPath => _logPath;
    public static string CurrentLogDir => LogDir;

    private static void Write(string level, string tag, string message)
    {
        var ts = DateTime.Now.ToString("HH:mm:ss.fff");
        var line = $"[{ts}] [{level}] [{tag}] {message}";

        // Printed before the file write, so the line still reaches the console when the file
        // cannot be written.
        Console.WriteLine(line);

        lock (Lock)
        {
            try
            {
                // Checked on every write, so the first line after local midnight goes to the new
                // day's file.
                RotateIfDateChanged();
                File.AppendAllText(_logPath, line + Environment.NewLine);
            }
            catch
            {
                // 로그 파일 접근 실패 무시
            }
        }
    }

    private static void RotateIfDateChanged()
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        if (today == _currentDate) return;

        _currentDate = today;
        _logPath = Path.Combine(LogDir, $"app-{today}.log");
        PruneOldLogs();
    }

    /// <summary>
    /// Deletes app-*.log files created more than keepDays ago: with 7, a file created eight days
    /// ago is removed. An exception stops the remaining deletions for this pass.
    /// </summary>
    private static void PruneOldLogs(int keepDays = 7)
    {
        try
        {
            var cutoff = DateTime.Now.AddDays(-keepDays);
            foreach (var f in Directory.GetFiles(LogDir, "app-*.log"))
            {
                if (File.GetCreationTime(f) < cutoff)
                    File.Delete(f);
            }
        }
        catch
        {
            // 정리 실패 무시
        }
    }
}
