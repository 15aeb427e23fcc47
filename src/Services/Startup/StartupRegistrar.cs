using System;
using Microsoft.Win32;

namespace welretec.Services.Startup;

/// <summary>
/// Windows 시작 프로그램 등록. Velopack 설치본이면 HKCU\...\CurrentVersion\Run 에 설치된 exe 를 등록하고,
/// 그 밖(개발 실행·다른 OS)에서는 아무것도 하지 않는다. throw 하지 않는다.
/// </summary>
public static class StartupRegistrar
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ObnelorPOS";

    /// <summary>Run 값이 현재 설치된 exe 를 가리키도록 맞춘다(값이 같으면 쓰지 않는다).</summary>
    public static void EnsureRegistered()
    {
        if (!OperatingSystem.IsWindows() || !AppInfo.IsInstalled) return;
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            var command = $"\"{exe}\"";
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (key.GetValue(ValueName) as string == command) return;
            key.SetValue(ValueName, command);
            AppLogger.Info("Startup", "시작 프로그램 등록: " + command);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Startup", "시작 프로그램 등록 실패: " + ex.Message);
        }
    }
}
