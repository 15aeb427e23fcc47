namespace welretec.Services.Diagnostics;

/// <summary>시작 중 크래시를 다음 실행 시 알리기 위한 마커 파일.</summary>
public static class CrashMarker
{
    public static bool Exists(string path) => File.Exists(path);

    public static void Write(string path, string source, string message, string? activity = null)
    {
        try
        {
            // One line of tab-separated fields: timestamp, source, message, activity. Sanitize
            // keeps tabs and newlines inside values from splitting fields.
            var content = string.Join("\t", DateTime.Now.ToString("o"), Sanitize(source), Sanitize(message), Sanitize(activity ?? ""));
            File.WriteAllText(path, content);
        }
        catch { // 쓰기 실패는 무시한다.
        }
    }

    public static PreviousCrashInfo? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            return Parse(File.ReadAllText(path));
        }
        catch { // 읽기 실패는 null(크래시 정보 없음)로 처리한다.
            return null;
        }
    }

    /// <summary>다음 기동 시 한 번 읽고 즉시 삭제한다.
    /// 읽기 실패와 삭제 실패는 무시한다.</summary>
    public static (bool Had, PreviousCrashInfo? Info) ReadAndConsume(string path)
    {
        // Had is true whenever the file existed, even if it could not be parsed, so a crash is
        // still reported without details.
        if (!File.Exists(path)) return (false, null);
        PreviousCrashInfo? info = null;
        try { info = Parse(File.ReadAllText(path)); } catch { }
        try { File.Delete(path); } catch { }
        return (true, info);
    }

    private static PreviousCrashInfo? Parse(string content)
    {
        var parts = content.Split('\t');
        // Fewer than three fields is treated as no crash information.
        if (parts.Length < 3) return null;
        // 4번째 칸은 새 형식에서만 있다(없으면 null).
        var activity = parts.Length >= 4 && parts[3].Length > 0 ? parts[3] : null;
        return new PreviousCrashInfo(parts[0], parts[1], parts[2], activity);
    }

    private static string Sanitize(string s) => s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

    public static bool Consume(string path)
    {
        if (!File.Exists(path)) return false;
        // Returns true when the file existed, even if deleting it failed.
        try { File.Delete(path); } catch { } // 알림은 한 번만. 삭제 실패는 무시(다음에 다시 뜰 수 있음)
        return true;
    }
}
