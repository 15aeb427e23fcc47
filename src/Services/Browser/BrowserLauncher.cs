using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using welretec.Services.Diagnostics;
using Microsoft.Win32;

namespace welretec.Services.Browser;

/// 브라우저 실행을 한 곳에 모은다. 기본 브라우저가 레거시(IE/구형 Edge)이거나
/// 판별되지 않으면 최신 브라우저(Edge/Chrome)를 직접 실행한다.
public static class BrowserLauncher
{
    /// 브라우저를 열고 실행 경로를 돌려준다.
    /// blockWithoutModernBrowser가 true면 최신 브라우저가 필요한 상황에서
    /// 레거시 기본 브라우저로 떨어지지 않고 NoModernBrowserException을 던진다.
    public static Launch OpenUrl(string url, bool blockWithoutModernBrowser = false)
    {
        var isWindows = OperatingSystem.IsWindows();
        var info = isWindows ? DefaultBrowserInfo.Detect() : null;
        // Only true on Windows when detection found nothing. It picks which
        // NoModernBrowserException message is used.
        var noRegisteredBrowser = isWindows && info == null;

        // 기본 브라우저가 레거시이거나 등록되지 않았을 때만 최신 브라우저를 찾는다.
        if (RequiresModernBrowserBypass(info, isWindows))
        {
            var exe = FindModernBrowserPath();
            if (!string.IsNullOrEmpty(exe))
            {
                try
                {
                    var proc = LaunchExecutable(exe, url);
                    return new Launch
                    {
                        Process = proc,
                        Channel = Channel.Modern,
                        Description = "modern:" + Path.GetFileName(exe),
                    };
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("Browser", $"최신 브라우저 실행 실패 ({Path.GetFileName(exe)}): {ex.Message}");
                    // `throw;` rethrows the original launch exception, not
                    // NoModernBrowserException, so blocking callers get both kinds.
                    if (blockWithoutModernBrowser) throw;
                    return OpenWithDefault(url);
                }
            }

            if (blockWithoutModernBrowser)
            {
                // A legacy default browser is registered, so blocking throws without trying it.
                if (!noRegisteredBrowser)
                    throw new NoModernBrowserException(false, null);

                try
                {
                    // With no registered default, the shell is still tried. Only its failure turns
                    // into NoModernBrowserException(true).
                    return OpenWithDefault(url);
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("Browser", "기본 브라우저 미등록 상태에서 기본 경로 오픈 실패: " + ex.Message);
                    throw new NoModernBrowserException(true, ex);
                }
            }
        }
        // Reached on non-Windows, with a modern default, or with a legacy default when no modern
        // exe was found and blocking is off.
        return OpenWithDefault(url);
    }

    private static Launch OpenWithDefault(string url)
    {
        // Shell execute is needed to open a URL through its association. Process.Start can return
        // null when no new process starts, so Launch.Process is nullable.
        var proc = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        return new Launch { Process = proc, Channel = Channel.Default, Description = "default" };
    }

    /// 최신 브라우저 실행 파일을 직접 실행한다(UseShellExecute=false) —
    /// OS 연관을 우회한다.
    private static Process LaunchExecutable(string exePath, string url)
        => Process.Start(new ProcessStartInfo
        {
            FileName = exePath,
            Arguments = '"' + url + '"',
            UseShellExecute = false,
        });

    /// Windows에서 기본 브라우저가 없거나 IE/구형 Edge면 최신 브라우저로 우회해야 한다.
    internal static bool RequiresModernBrowserBypass(DefaultBrowserInfo.Info? info, bool isWindows)
        => isWindows && (info == null || IsInternetExplorer(info) || IsLegacyEdge(info));

    /// <summary>
    /// Known modern exe names are checked before the AppX prefix, so a modern browser with an AppX
    /// ProgId is not treated as legacy Edge.
    /// </summary>
    internal static bool IsLegacyEdge(DefaultBrowserInfo.Info? info)
    {
        if (info == null) return false;
        if (string.Equals(info.ExeName, "LaunchWinApp.exe", StringComparison.OrdinalIgnoreCase))
            return true;
        if (IsKnownModernBrowserExecutable(info.ExeName))
            return false;
        return info.ProgId != null && info.ProgId.StartsWith("AppX", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsKnownModernBrowserExecutable(string? exeName)
        => string.Equals(exeName, "msedge.exe", StringComparison.OrdinalIgnoreCase)
           || string.Equals(exeName, "chrome.exe", StringComparison.OrdinalIgnoreCase)
           || string.Equals(exeName, "firefox.exe", StringComparison.OrdinalIgnoreCase);

    internal static bool IsInternetExplorer(DefaultBrowserInfo.Info? info)
    {
        if (info == null) return false;
        if (string.Equals(info.ExeName, "iexplore.exe", StringComparison.OrdinalIgnoreCase))
            return true;
        return info.ProgId != null && info.ProgId.StartsWith("IE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Process may be null when the shell handed the URL to an already running process.
    /// </summary>
    public sealed class Launch
    {
        public Process? Process { get; init; }
        public Channel Channel { get; init; }
        public string Description { get; init; } = "";
    }

    public enum Channel
    {
        Default,
        Modern,
    }

    /// 최신 브라우저(Edge/Chrome) 설치 경로를 찾는다. 없으면 null.
    ///
    /// msedge.exe/chrome.exe 를 App Paths 레지스트리에서 찾는다.
    public static string? FindModernBrowserPath()
    {
        if (!OperatingSystem.IsWindows()) return null;

        // Edge is tried before Chrome. Firefox counts as a modern default but is never launched
        // directly from here.
        return FindAppPath("msedge.exe") ?? FindAppPath("chrome.exe");
    }

    /// App Paths 키에서 exeName으로 등록된 값(=실행 파일 경로)을 찾는다.
    /// HKCU 우선, HKLM fallback, 64/32비트 모두.
    [SupportedOSPlatform("windows")]
    private static string? FindAppPath(string exeName)
    {
        // Search order is HKCU-64, HKCU-32, HKLM-64, HKLM-32. The first path that exists on disk
        // wins.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var subKey = baseKey.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exeName);
                    // GetValue(null) reads the key's default value, which holds the executable
                    // path.
                    if (subKey?.GetValue(null) is string path &&
                        !string.IsNullOrWhiteSpace(path))
                    {
                        // Surrounding quotes are stripped. A registered path whose file is gone is
                        // skipped and the search continues.
                        var trimmed = path.Trim().Trim('"');
                        if (File.Exists(trimmed))
                            return trimmed;
                    }
                }
                catch (Exception ex)
                {
                    // 이 hive/view 조합에서 못 본 정상 폴백이지만 "진단 불가"로 끝나지 않도록 Warn
                    AppLogger.Warn("Browser", $"App Paths 조회 실패 ({exeName}, {hive}/{view}): {ex.Message}");
                }
            }
        }

        return null;
    }
}

/// 최신 브라우저(엣지/크롬)를 못 잡았는데 레거시 기본 브라우저로는 진행할 수 없는 상황.
/// NoRegisteredBrowser는 기본 브라우저 자체가 등록되지 않은 경우를 가리킨다 —
/// 호출지는 이 값으로 안내 문구를 분기한다.
public sealed class NoModernBrowserException : Exception
{
    public bool NoRegisteredBrowser { get; }

    public NoModernBrowserException(bool noRegisteredBrowser = false, Exception? inner = null)
        : base(noRegisteredBrowser
            ? "이 컴퓨터에 기본 브라우저가 등록되어 있지 않아요. 크롬이나 엣지를 설치해 주세요."
            : "현재 기본 브라우저에서는 로그인이 불가능해요. 크롬이나 최신 엣지를 설치해 주세요.",
            inner)
    {
        NoRegisteredBrowser = noRegisteredBrowser;
    }
}
