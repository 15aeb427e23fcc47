/*
 * Maps COM port names such as "COM3" to device friendly names on Windows. It does this by running
 * wmic, or PowerShell when wmic did not run, and parsing the "Name=" lines they print. One shared
 * query object produces the result, and each successful result is published to the
 * `_lastCompleted` cache. Synchronous readers get copies of that cache without waiting; `WarmUp`
 * starts the query early and `GetFriendlyNamesAsync` awaits it. `DiagnosticProcessRunner` runs
 * each process with a 4-second timeout and a 64K-character cap on captured output, and kills the
 * process if it is still running when the call ends. Off Windows the result stays empty.
 */
namespace welretec.Services.Printer
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    public static class ComPortNames
    {
        /// <summary>
        /// All callers obtain the query task through this field, and `LoadAndCacheAsync` stores
        /// each result it produces into `_lastCompleted` as a side effect.
        /// </summary>
        static readonly SharedDiagnosticTask<Dictionary<string, string>> Query =
            new(LoadAndCacheAsync);

        static async Task<Dictionary<string, string>> LoadAndCacheAsync()
        {
            var result = await QueryFriendlyNamesAsync().ConfigureAwait(false);
            // The volatile write publishes the new dictionary reference to readers on other
            // threads; the dictionary is replaced whole rather than edited.
            Volatile.Write(ref _lastCompleted, result);
            return result;
        }

        /// <summary>
        /// Starts as an empty case-insensitive map, so reads made before any query finishes return
        /// an empty dictionary rather than null.
        /// </summary>
        static Dictionary<string, string> _lastCompleted =
            new(StringComparer.OrdinalIgnoreCase);

        public static Dictionary<string, string> GetFriendlyNames()
        {
            // If the task has not finished yet, or it failed, the previously cached result
            // (possibly empty) is returned instead of waiting.
            var task = Query.GetAsync();
            if (task.IsCompletedSuccessfully)
            {
                Volatile.Write(ref _lastCompleted, task.Result);
            }
            // Callers get a copy, so changes they make never reach the shared cache.
            return Copy(Volatile.Read(ref _lastCompleted));
        }

        /// Best-effort read of the last completed friendly-name result
        /// without blocking or starting a query. WarmUp performs the actual
        /// wmic/PowerShell query.
        public static Dictionary<string, string> PeekFriendlyNames()
        {
            return Copy(Volatile.Read(ref _lastCompleted));
        }

        /// Start a background friendly-name query and cache its result so
        /// later reads don't block.
        public static void WarmUp()
        {
            if (!OperatingSystem.IsWindows())
                return;
            // Reading `t.Exception` only on fault marks a failed warm-up as observed, so it is not
            // raised as an unobserved task exception; the result itself is discarded.
            _ = Query.GetAsync().ContinueWith(
                t => _ = t.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
        }

        internal static async Task<Dictionary<string, string>> GetFriendlyNamesAsync()
        {
            // Unlike the synchronous readers, this awaits the query, so its exceptions reach the
            // caller.
            var result = await Query.GetAsync().ConfigureAwait(false);
            Volatile.Write(ref _lastCompleted, result);
            return Copy(result);
        }

        static Dictionary<string, string> Copy(Dictionary<string, string> src)
            => new(src, StringComparer.OrdinalIgnoreCase);

        private static async Task<Dictionary<string, string>> QueryFriendlyNamesAsync()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!OperatingSystem.IsWindows()) return result;

            // wmic can be absent on late Win10 / Win11 builds. If it is absent
            // or fails, PowerShell is tried as a fallback.
            var wmicOutcome = await TryQueryProcessAsync(
                "wmic",
                "path Win32_PnPEntity where \"Name like '%(COM%'\" get Name /format:list",
                result);
            // PowerShell is skipped only when wmic ran, even if wmic matched nothing; `NotFound`
            // and `Failed` both fall through, and both processes fill the same dictionary.
            if (wmicOutcome == QueryOutcome.Ran) return result;
            var psOutcome = await TryQueryProcessAsync(
                "powershell",
                "-NoProfile -NonInteractive -Command \"Get-CimInstance Win32_PnPEntity | Where-Object { $_.Name -match '\\(COM\\d+\\)' } | ForEach-Object { 'Name=' + $_.Name }\"",
                result);
            // The warning fires only when nothing was found and neither process ran; an empty
            // result from a process that ran is not logged.
            if (result.Count == 0 && wmicOutcome != QueryOutcome.Ran &&
                psOutcome != QueryOutcome.Ran)
                AppLogger.Warn("ComPortNames", "COM 친화명 조회 실패 — wmic/PowerShell 폴백 모두 미실행");

            return result;
        }

        /// <summary>
        /// Splitting on '\n' and trimming also handles CRLF output. Example: "Name=USB Serial
        /// Device (COM3)\r" yields key "COM3" and value "USB Serial Device". Lines are skipped if
        /// they lack a "Name=" prefix, lack a parenthesis pair, hold no "COM" name, or have no text
        /// before the parenthesis.
        /// </summary>
        public static void ParseInto(string output, IDictionary<string, string> into)
        {
            foreach (var raw in output.Split('\n'))
            {
                var line = raw.Trim();
                if (!line.StartsWith("Name=", StringComparison.OrdinalIgnoreCase)) continue;
                var value = line.Substring(5);
                // The last parenthesis pair is used, so "Port (A) (COM5)" gives "COM5" and keeps
                // "Port (A)" as the friendly name.
                var open = value.LastIndexOf('(');
                var close = value.LastIndexOf(')');
                if (open < 0 || close <= open) continue;
                var comName = value.Substring(open + 1, close - open - 1).Trim();
                var friendly = value.Substring(0, open).Trim();
                if (!comName.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) continue;
                if (friendly.Length == 0) continue;
                // The indexer overwrites, so a later line with the same COM name replaces the
                // earlier one.
                into[comName] = friendly;
            }
        }

        private enum QueryOutcome
        {
            /// <summary>
            /// `Ran` means the process finished and its output was parsed, whatever its exit code
            /// or number of matches.
            /// </summary>
            Ran,
            NotFound,
            Failed,
        }

        /// <summary>
        /// A `Win32Exception` from starting the process counts as `NotFound`. Any other exception,
        /// such as a timeout or the output cap, is logged and returned as `Failed`.
        /// </summary>
        private static async Task<QueryOutcome> TryQueryProcessAsync(
            string exe, string args, IDictionary<string, string> into)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = args,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // Only standard output is captured; standard error is not redirected.
                var output = await DiagnosticProcessRunner.RunAsync(startInfo)
                    .ConfigureAwait(false);
                ParseInto(output, into);
                return QueryOutcome.Ran;
            }
            catch (Win32Exception)
            {
                // PATH 미등록 — wmic 단종 OS(Win10 1809+/Win11 22H2+)의 정상 케이스.
                return QueryOutcome.NotFound;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("ComPortNames", $"{exe} 친화명 조회 예외: {ex.Message}");
                return QueryOutcome.Failed;
            }
        }

    }

    internal static class DiagnosticProcessRunner
    {
        internal static async Task<string> RunAsync(
            ProcessStartInfo startInfo, int timeoutMs = 4000)
        {
            // A null from `Process.Start` becomes an `IOException`, which the caller classes as
            // `Failed`.
            using var process = Process.Start(startInfo) ??
                throw new IOException("진단 프로세스를 시작하지 못했어요.");
            // One token bounds both the exit wait and the overall wait, 4000 ms by default.
            using var timeout = new CancellationTokenSource(timeoutMs);
            // Reading starts before the exit wait so the stdout pipe keeps draining; a process
            // blocked on a full pipe would otherwise never exit.
            var read = ReadBoundedAsync(process.StandardOutput);
            // If the method leaves early on timeout, `read` is never awaited; this continuation
            // observes its fault, such as the size-cap `IOException`.
            read.ContinueWith(
                t => _ = t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted |
                    TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            try
            {
                var waitAndRead = Task.WhenAll(
                    process.WaitForExitAsync(timeout.Token), read);
                // After a timeout, `WaitAsync` abandons the combined task, so its fault is
                // observed here instead.
                waitAndRead.ContinueWith(
                    t => _ = t.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion |
                        TaskContinuationOptions.NotOnCanceled |
                        TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                // This throws `OperationCanceledException` once the token fires, even while
                // reading is still pending.
                await waitAndRead.WaitAsync(timeout.Token).ConfigureAwait(false);
                // A non-zero exit code is only logged; whatever output was collected is still
                // returned and parsed.
                if (process.ExitCode != 0)
                {
                    AppLogger.Warn(
                        "ComPortNames",
                        $"진단 프로세스 종료 코드: {process.ExitCode}. 수집된 출력은 계속 파싱합니다.");
                }
                return await read.ConfigureAwait(false);
            }
            finally
            {
                // Kills the process if it is still running, for example after a timeout. Errors
                // from `HasExited` or `Kill` are swallowed so the original result or exception
                // wins.
                try
                {
                    if (!process.HasExited) process.Kill();
                }
                catch
                {
                }
            }
        }

        static async Task<string> ReadBoundedAsync(StreamReader reader)
        {
            var output = new StringBuilder();
            var buffer = new char[2048];
            int read;
            while ((read = await reader.ReadAsync(buffer, 0, buffer.Length)
                .ConfigureAwait(false)) > 0)
            {
                // The cap is 65,536 characters: after 32 full 2048-char reads, any further
                // non-empty read throws.
                if (output.Length + read > 64 * 1024)
                    throw new IOException("진단 출력 용량을 초과했어요.");
                output.Append(buffer, 0, read);
            }
            return output.ToString();
        }
    }
}
