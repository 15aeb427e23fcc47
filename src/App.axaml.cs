using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using System;
using System.Linq;
using Avalonia.Threading;
using welretec.Services;
using welretec.Services.Diagnostics;
using welretec.Services.Telemetry;
using welretec.ViewModels;
using welretec.ViewModels.Pip;
using welretec.Views;
using welretec.Views.Pip;

namespace welretec;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                // 창 드래그가 이벤트 응답 시점을 놓쳐 Avalonia 가 throw 하는 "BeginMoveDrag Failed" 는
                // 무해하므로 앱을 죽이지 않는다. 해당 시그니처만 탐지해 조용히 흡수하고 나머지는 기존
                // 경로로 위임한다
                var ex = e.Exception;
                // Only this exact type and message is absorbed. Any other
                // InvalidOperationException, or the same type with different text, still reaches
                // CrashReporter.
                if (ex is InvalidOperationException && ex.Message == "BeginMoveDrag Failed")
                {
                    SessionDiagnostics.RecordActivity("uithread:BeginMoveDrag-failed-absorbed");
                    AppLogger.Warn("UIThread", "BeginMoveDrag 지연 throw 흡수됨(전역 안전망): " + e.Exception.Message);
                    // Marking the exception handled stops the dispatcher from treating it as
                    // fatal. The return skips crash reporting.
                    e.Handled = true;
                    return;
                }

                CrashReporter.Handle("UIThread", e.Exception);
            };
            DisableAvaloniaDataAnnotationValidation();

            var vm = new MainWindowViewModel();
            var mainWindow = new MainWindow { DataContext = vm };
            desktop.MainWindow = mainWindow;

            // 환경진단 스냅샷용 — 주모니터 해상도·DPI 를 기록. 잡지 못하면 스냅샷 줄을 아예 생략
            try
            {
                var primary = mainWindow.Screens?.Primary;
                if (primary is not null)
                {
                    var b = primary.Bounds;
                    // DPI is derived from scaling and truncated, e.g. Scaling 1.25 gives 120 and
                    // 1.5 gives 144.
                    var dpi = (int)(96 * primary.Scaling);
                    DiagnosticsSnapshot.ScreenInfo = $"{b.Width}x{b.Height}@{dpi}dpi";
                }
            }
            catch
            {
                // 진단 보조 정보일 뿐 — 실패해도 기동 경로에는 영향 없음
            }

            // PIP 창은 메인 창 최초 표시(Opened) 후를 기준으로 연다.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            // The PIP window is created now but is only shown from ApplyShownState once the main
            // window has opened.
            var pipWindow = new PipWindow { DataContext = vm.Pip };
            vm.ShowMainWindowAction = mainWindow.BringToForeground;

            // Post moves the activation onto the UI thread, because window calls must not run on
            // the listener's thread.
            SingleInstance.StartListening(() => Dispatcher.UIThread.Post(mainWindow.BringToForeground));

            AttachPipLifecycle(mainWindow, pipWindow, vm.Pip, mainWindow.BringToForeground, SingleInstance.Release);

            // 수동 종료(창 닫기 등) 요청 시 종료 알림을 발송
            desktop.ShutdownRequested += (_, _) =>
                PosShutdownBeacon.SendBlocking(vm.CurrentAccountInfo);

            // 앱 종료 단계에서도 종료 알림을 블로킹으로 보낸다
            desktop.Exit += (_, _) =>
                PosShutdownBeacon.SendBlocking(vm.CurrentAccountInfo);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// PIP 창 생명주기 배선.
    /// (1) PIP 는 메인 창이 표시된 뒤에만 IsShown 에 따라 표시·숨김되고, (2) 메인 창이 닫히면 PIP 와
    /// 단일 인스턴스 잠금을 함께 해제하며, (3) PIP 가 이미 닫혔으면 다시 표시하지 않는다.
    /// </summary>
    internal static void AttachPipLifecycle(
        Window mainWindow, Window pipWindow, PipViewModel pip,
        Action bringMainToForeground, Action releaseSingleInstance)
    {
        // These flags are shared by the handlers below. They are read and written only inside
        // window and view-model event handlers.
        var pipClosed = false;
        var mainOpened = false;

        pipWindow.Closed += (_, _) =>
        {
            pipClosed = true;
        };

        pip.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(PipViewModel.IsShown)) return;
            AppLogger.Info("App", $"PIP 표시 변경: {pip.IsShown}");
            ApplyShownState();
        };

        void ApplyShownState()
        {
            // IsShown changes before the main window opens are ignored here. Opened calls this
            // again, so the latest value still takes effect.
            if (!mainOpened || pipClosed) return;   // 메인 표시 후에만 PIP 를 연다
            if (pip.IsShown) pipWindow.Show();
            else pipWindow.Hide();
        }

        mainWindow.Closing += (_, _) =>
        {
            // 메인 창이 닫히면 PIP 와 단일 인스턴스 잠금을 함께 정리한다.
            pipWindow.Close();
            // This runs on Closing, so the lock is freed before the app shuts down (ShutdownMode
            // is OnMainWindowClose).
            releaseSingleInstance();
        };

        mainWindow.Opened += (_, _) =>
        {
            // PIP 가 이미 닫혔다면 닫힌 창은 다시 표시하지 않고 배치 단계도 생략한다
            if (pipClosed)
            {
                AppLogger.Warn("App", "PIP 표시 생략 — 메인 창 Opened 전에 PIP 가 이미 닫힘 (종료 신호 레이스)");
                return;
            }
            // 표시 전에 주모니터 작업 영역의 오른쪽 하단에 선배치해 표시 첫 프레임부터 그 위치에 둔다.
            var screen = mainWindow.Screens.Primary
                         ?? mainWindow.Screens.All.FirstOrDefault();
            if (screen is not null)
            {
                var wa = screen.WorkingArea;
                // This keeps a 128×137 area plus a 24 px margin inside the bottom-right corner.
                // For example, a 1920×1040 work area at 0,0 gives 1768,879.
                pipWindow.Position = new PixelPoint(
                    wa.X + wa.Width - 128 - 24,
                    wa.Y + wa.Height - 137 - 24);
            }

            // This must be set before ApplyShownState, or that call returns early and the PIP
            // never appears.
            mainOpened = true;
            ApplyShownState();
            // The main window is raised after the PIP is shown so it ends up in front.
            bringMainToForeground();
        };
    }

    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        // remove each entry found
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            // The plugins are copied to an array first, because removing items while enumerating
            // the live collection would throw.
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }
}
