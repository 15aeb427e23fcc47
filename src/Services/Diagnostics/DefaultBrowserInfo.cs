/*
 * Finds the user's default web browser on Windows. It reads the per-user URL association for the
 * ProgId, then reads the open command that ProgId registers. Detect wraps this registry work so
 * that any failure is logged and returns null. DescribeForLog turns the result into one log line,
 * writing unknown for null and ? for a missing part.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace welretec.Services.Diagnostics;

/// <summary>
/// Windows 기본 브라우저(https/http UserChoice ProgId 와 그 실행 파일 이름)를 읽는다.
/// Windows 가 아니거나 읽지 못하면 null 이며, 예외를 던지지 않는다.
/// </summary>
public static class DefaultBrowserInfo
{
    public sealed class Info
    {
        public string? ExeName { get; init; }
        public string? ProgId { get; init; }
    }

    public static Info? Detect()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            return DetectWindows();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Browser", "기본 브라우저 판별 실패: " + ex.Message);
            return null;
        }
    }

    public static string DescribeForLog(Info? info)
        => info == null ? "unknown" : $"{info.ExeName ?? "?"} (ProgId={info.ProgId ?? "?"})";

    [SupportedOSPlatform("windows")]
    private static Info? DetectWindows()
    {
        string? progId = null;
        // https is tried first; http is read only when https gives no ProgId.
        foreach (var scheme in new[] { "https", "http" })
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                $@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\{scheme}\UserChoice");
            progId = key?.GetValue("ProgId") as string;
            if (!string.IsNullOrEmpty(progId)) break;
        }
        if (string.IsNullOrEmpty(progId)) return null;

        using var command = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command");
        return new Info { ProgId = progId, ExeName = ExeNameOf(command?.GetValue(null) as string) };
    }

    // "C:\Program Files\...\chrome.exe" --single-argument %1 → chrome.exe
    private static string? ExeNameOf(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return null;
        var s = commandLine.Trim();
        // For a quoted command the path is the text between the first two quotes. With no closing
        // quote IndexOf gives -1, so -2 is clamped to 0 and the path is empty. An unquoted command
        // is cut at its first space.
        var path = s.StartsWith('"')
            ? s.Substring(1, Math.Max(0, s.IndexOf('"', 1) - 1))
            : s.Split(' ')[0];
        return Path.GetFileName(path);
    }
}
