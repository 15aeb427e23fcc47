/*
 * Builds the multi-line environment report attached to log uploads. It writes the OS, runtime and
 * architecture lines, then the optional screen line, then privilege, browser and hardware. The
 * socket, printer and session summaries come last, and all lines are joined with newlines.
 */
using System.Runtime.InteropServices;

namespace welretec.Services.Diagnostics;

/// <summary>로그 전송에 싣는 환경진단 스냅샷 (OS/.NET/아키텍처/화면/권한/기본 브라우저/하드웨어 + 소켓·프린터·세션).</summary>
public static class DiagnosticsSnapshot
{
    /// <summary>주모니터 해상도·DPI ("1920x1080@120dpi"). 모르면 null 이고 스냅샷에서 그 줄을 뺀다.</summary>
    public static string? ScreenInfo { get; set; }

    public static string Build()
    {
        var hw = HardwareSpecInfo.Detect();
        var lines = new List<string>
        {
            $"os={RuntimeInformation.OSDescription} ({Environment.OSVersion})",
            $"dotnet={RuntimeInformation.FrameworkDescription}",
            $"arch={RuntimeInformation.ProcessArchitecture} (os {RuntimeInformation.OSArchitecture})"
        };
        if (ScreenInfo != null) lines.Add("screen=" + ScreenInfo);
        lines.Add("privilege=" + ProcessPrivilege.DescribeForLog());
        lines.Add("browser=" + DefaultBrowserInfo.DescribeForLog(DefaultBrowserInfo.Detect()));
        // If Detect fails, the whole line reads hardware=unknown. Single missing fields print as
        // ?, e.g. hardware=ram=?MB cpu=? cores=8 simd=AVX2.
        lines.Add(hw == null ? "hardware=unknown"
            : $"hardware=ram={hw.RamMb?.ToString() ?? "?"}MB cpu={hw.CpuName ?? "?"} cores={hw.CpuCores?.ToString() ?? "?"} simd={hw.CpuSimd ?? "?"}");
        lines.Add(SocketDiagnostics.Describe());
        lines.Add(PrinterDiagnostics.Describe());
        lines.Add(SessionDiagnostics.Describe());
        return string.Join("\n", lines);
    }
}
