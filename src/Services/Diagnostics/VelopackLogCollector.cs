using System.Collections.Generic;
using System.IO;
using System.Text;
using Velopack.Locators;

namespace welretec.Services.Diagnostics;

/// Velopack이 남기는 자체 로그의 꼬리를 모아 버그 리포트 번들에 싣는다.
///
/// 파일 시스템 접근만 담당한다. 로그 파일이 없거나 읽을 수 없으면 조용히 건너뛴다.
public static class VelopackLogCollector
{
    /// 번들 안 파일 이름.
    public const string EntryName = "velopack.log";

    /// 로그는 무한정 자라지 않는다. 꼬리로 자르고, 줄 단위(앞에 걸린 반쪽 줄은 버림)로 읽힌다.
    public const int DefaultMaxBytes = 256 * 1024;

    /// 로그 파일 후보 경로.
    ///
    /// 1순위는 앱 루트 폴더의 velopack.log,
    /// 2순위는 임시 폴더의 `velopack_<id>.log`.
    public static IEnumerable<string> CandidatePaths(string rootDir, string tempDir, string appId)
    {
        // 1순위: 앱 루트 폴더의 로그.
        if (!string.IsNullOrEmpty(rootDir))
            yield return Path.Combine(rootDir, EntryName);

        // 2순위: 임시 폴더의 앱별 로그 파일.
        if (!string.IsNullOrEmpty(tempDir))
            yield return Path.Combine(tempDir, "velopack_" + appId + ".log");
    }

    /// 로그 꼬리를 읽는다. 없으면/읽기 실패하면 null — 번들에는 그냥 실리지 않는다.
    public static string? TryReadTail(string path, int maxBytes)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Sharing ReadWrite and Delete lets the log be read while the updater still has it
            // open or is replacing it. Without that, opening fails and the log is just left out.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var trimmed = fs.Length > maxBytes;
            // The tail keeps the last maxBytes. With the 256 KiB default, a 1,000,000-byte log is
            // read from offset 737,856. A UTF-8 character cut at that point lands in the first
            // partial line, which is dropped below.
            if (trimmed) fs.Seek(-maxBytes, SeekOrigin.End);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            var text = sr.ReadToEnd();
            // 꼬리로 잘렸으면 앞에 걸린 반쪽 줄부터 읽힌 상태다 — 첫 줄바꿈까지 버린다.
            if (trimmed)
            {
                var newline = text.IndexOf('\n');
                // If the tail has no newline at all, the whole text is kept, including the partial
                // first line.
                if (newline >= 0) text = text.Substring(newline + 1);
            }
            return text;
        }
        catch { return null; }
    }

    /// 리포트 첨부용 — 후보 둘을 차례로 시도한다.
    /// 로케이터 실패는 진단을 막지 않는다 — 기본값으로 계속 진행한다.
    public static (string EntryName, string Text)? Collect()
    {
        string? rootDir = null;
        var appId = "ObnelorPOS";
        try
        {
            var locator = VelopackLocator.Current;
            rootDir = locator?.RootAppDir;
            appId = locator?.AppId ?? appId;
        }
        catch { /* 로케이터 실패 시 기본값으로 진행한다 */ }

        // rootDir may be null here. CandidatePaths skips null or empty roots, so only the
        // temp-folder path is tried.
        foreach (var path in CandidatePaths(rootDir!, Path.GetTempPath(), appId))
        {
            var text = TryReadTail(path, DefaultMaxBytes);
            // The first non-null result wins. An empty but readable file returns "" and still ends
            // the search.
            if (text != null) return (EntryName, text);
        }
        return null;
    }
}
