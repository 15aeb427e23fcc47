using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using welretec.Services;
using welretec.Services.Auth;
using welretec.Services.Diagnostics;
using welretec.Services.Startup;
using welretec.Services.Telemetry;
using welretec.Services.Update;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Velopack;

namespace welretec;

sealed class Program
{
    internal static long StartTick { get; private set; } = Environment.TickCount64;

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // This resets the field initializer's value so timing starts at Main entry.
        StartTick = Environment.TickCount64;
        // Without this provider, Encoding.GetEncoding throws for legacy code pages on .NET 6.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // 첫 chance 예외를 바로 crash.log에 남기기 위해 진단 훅을 가장 먼저 등록한다.
        CrashReporter.Register();

        // 어셈블리 메타데이터에서 빌드 ID·환경·로그 공유 비밀을 읽는다.
        var asm = typeof(Program).Assembly;
        var metadata = asm
            .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .OfType<AssemblyMetadataAttribute>()
            .ToList();
        // A missing BuildId is logged as "dev". A missing secret becomes an empty string, never
        // null.
        var buildId = metadata.FirstOrDefault(a => a.Key == "BuildId")?.Value ?? "dev";
        AppConfig.Environment = AppConfig.ResolveEnvironment(
            metadata.FirstOrDefault(a => a.Key == "Environment")?.Value);
        AppConfig.PosLogSharedSecret = metadata.FirstOrDefault(a => a.Key == "PosLogSecret")?.Value ?? "";

        AppLogger.Info("App",
            $"Starting v{AppInfo.Version} build={buildId} " +
            $"env={AppConfig.Environment} " +
            $"({(Environment.Is64BitProcess ? "x64" : "x86")}, " +
            $"OS={Environment.OSVersion}, " +
            $".NET={Environment.Version}, {ProcessPrivilege.DescribeForLog()})");
        AppLogger.Info("App", "Log: " + AppLogger.CurrentLogPath);

        // 모든 TLS 통신은 TLS 1.2 를 강제한다
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        // SocketsHttpHandler 의 HTTP/2 지원을 끈다
        AppContext.SetSwitch("System.Net.SocketsHttpHandler.Http2Support", false);

        var app = VelopackApp.Build()
            .OnFirstRun(version =>
            {
                // 최초 설치 텔레메트리 (fire-and-forget)
                _ = InstallTelemetry.ReportInstallAsync();
            });

        if (OperatingSystem.IsWindows())
        {
            // The uninstall hook is only registered on Windows. It reports synchronously because
            // the process ends right after the callback.
            app.OnBeforeUninstallFastCallback(_ =>
            {
                InstallTelemetry.ReportUninstallBlocking();
            });
        }

        try
        {
            // Velopack's Run must come first. It handles install, update and uninstall hooks, and
            // may exit the process itself.
            app.Run();
        }
        catch (Exception ex) when (VelopackStartupGuard.IsUpdateExeExitedTooSoon(ex))
        {
            // Update.exe 가 적용에 실패하고 조기 종료한 경우
            var lockPath = VelopackStartupGuard.DefaultLockFilePath();
            if (VelopackStartupGuard.IsApplyLockHeld(lockPath))
            {
                // 다른 Update.exe 가 적용 중이면 기록만 남기고 조용히 종료한다
                AppLogger.Warn("Update",
                    $"Update.exe 조기 종료 — 다른 Update.exe 가 적용 중({lockPath} 잠김). " +
                    $"재시작을 기다리며 조용히 종료합니다. ({ex.Message})");
                PosTelemetry.ReportBlocking(
                    "UPDATE_FAIL",
                    new Dictionary<string, object?> { ["stage"] = "apply", ["reason"] = "lock_held", ["message"] = ex.Message });
                // This exits without starting the UI. The branch below logs the failure and keeps
                // starting the current version.
                return;
            }
            else
            {
                AppLogger.Error("Update",
                    "Update.exe 조기 종료 — 적용 실패. 현재 버전으로 계속 기동합니다.", ex);
                PosTelemetry.ReportBlocking(
                    "UPDATE_FAIL",
                    new Dictionary<string, object?> { ["stage"] = "apply", ["reason"] = "exited_too_soon", ["message"] = ex.Message });
            }
        }

        // 한 PC 한 인스턴스 — 이미 실행 중이면 그 창을 앞으로
        SingleInstance.TryAcquireOwnership();
        // Only the instance that took ownership continues. Later ones hand off to the running
        // window and exit.
        if (!SingleInstance.IsFirstInstance)
        {
            SingleInstance.SignalRunningInstance();
            AppLogger.Info("App", "Another instance is already running; activated it and exiting.");
            return;
        }

        // 시작 프로그램 등록
        StartupRegistrar.EnsureRegistered();

        // 미전송 텔레메트리 주기 전송 시작
        PosTelemetry.StartPeriodicFlush();

        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex) when (AvaloniaLifetimeStartupGuard.IsLifetimeShutdownRace(ex))
        {
            // This shutdown race counts as a normal exit. Every other exception is reported and
            // rethrown so the process still fails.
            AppLogger.Warn("App", "메인 창 최초 표시 중 종료가 완료되어 Avalonia lifetime NRE를 정상 종료로 처리합니다. (" + ex.Message + ")");
        }
        catch (Exception ex)
        {
            CrashReporter.Handle("Main", ex);
            throw;
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
