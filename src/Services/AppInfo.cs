using System;
using System.Reflection;
using Velopack.Locators;

namespace welretec.Services;

// 현재 설치된 앱 버전을 조회합니다.
//
// Velopack 설치 폴더의 sq.version(VelopackLocator.CurrentlyInstalledVersion)에서 직접 읽는다.
//
// VelopackLocator.Current 를 우선하되, 없거나 실패하면 기본 로케이터로 한 번 더 시도한다.
public static class AppInfo
{
    private static string? _resolved;

    // Velopack 설치 폴더의 sq.version(설치 전/비-Velopack 개발 실행에서는 AssemblyVersion)
    public static string Version
    {
        get
        {
            // Only a version found by a locator is cached. When the assembly fallback is used,
            // every call tries the locators again.
            if (_resolved != null)
                return _resolved;

            var installed = TryResolveInstalledVersion();
            if (installed != null)
            {
                _resolved = installed;
                return installed;
            }

            return AssemblyVersion;
        }
    }

    // Velopack 으로 설치된 Release 빌드인지 여부(개발 실행/직접 복사본은 false)
    public static bool IsInstalled => _resolved != null || TryResolveInstalledVersion() != null;

    private static string? TryResolveInstalledVersion()
    {
        try
        {
            var locator = VelopackLocator.Current;
            var installed = locator?.CurrentlyInstalledVersion;
            if (installed != null)
                return installed.ToString();
        }
        catch
        {
        }

        // Exceptions from the first locator are swallowed, so the default platform locator is
        // always tried next.
        try
        {
            var locator = VelopackLocator.CreateDefaultForPlatform(null);
            var installed = locator.CurrentlyInstalledVersion;
            if (installed != null)
                return installed.ToString();
        }
        catch
        {
        }

        return null;
    }

    private static string AssemblyVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
}
