/*
 * Collects basic hardware facts. On Windows the CPU name comes from the registry and RAM from the
 * GC; on Linux both come from /proc. Every platform adds the logical core count and the strongest
 * SIMD level the runtime reports. On other platforms CPU and RAM stay null.
 */
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using Microsoft.Win32;

namespace welretec.Services.Diagnostics;

/// <summary>
/// RAM(MB)·CPU 이름·논리 코어 수·SIMD 수준. 모르는 값은 null, 수집 실패 시 Detect 가 null 이며 예외를 던지지 않는다.
/// </summary>
public sealed record HardwareSpecInfo(long? RamMb, string? CpuName, int? CpuCores, string? CpuSimd)
{
    public static HardwareSpecInfo? Detect()
    {
        try
        {
            string? cpu = null;
            long? ramMb = null;
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                cpu = (key?.GetValue("ProcessorNameString") as string)?.Trim();
                // This is the GC's total available memory, which can be lower than physical RAM
                // when the process is memory-limited.
                ramMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);
            }
            else if (OperatingSystem.IsLinux())
            {
                cpu = ProcValue("/proc/cpuinfo", "model name");
                // "MemTotal:  16318908 kB"
                ramMb = long.TryParse(ProcValue("/proc/meminfo", "MemTotal")?.Split(' ')[0], out var kb) ? kb / 1024 : null;
            }
            return new HardwareSpecInfo(ramMb, cpu, Environment.ProcessorCount, Simd());
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Hardware", "하드웨어 정보 수집 실패: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns the trimmed text after the first colon of the first line that starts with key. For
    /// example, MemTotal:  16318908 kB gives 16318908 kB, and its first part becomes 16318908 /
    /// 1024 = 15936 MB.
    /// </summary>
    private static string? ProcValue(string path, string key)
        => File.ReadLines(path).Where(l => l.StartsWith(key))
            .Select(l => l[(l.IndexOf(':') + 1)..].Trim()).FirstOrDefault();

    /// <summary>
    /// Levels are checked from strongest to weakest, so an AVX2 CPU reports only AVX2; null means
    /// no level matched.
    /// </summary>
    private static string? Simd()
        => Avx2.IsSupported ? "AVX2" : Avx.IsSupported ? "AVX" : Sse42.IsSupported ? "SSE4.2"
            : Sse2.IsSupported ? "SSE2" : AdvSimd.IsSupported ? "NEON" : null;
}
