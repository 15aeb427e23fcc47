/*
 * Opens the home screen headless for store 70001 with a live order-event link and the stub
 * server's APIs, drives it with mouse clicks and reads it back through the visual tree. WithHome
 * builds the screen, waits for notices to appear, runs one test body and then checks that no
 * binding on the home, status or notice data contexts failed. Since the server and the UI update
 * asynchronously, every changing value is checked through Until, which pumps the UI dispatcher and
 * polls up to a deadline.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using welretec.Models;
using welretec.Services;
using welretec.Services.Update;
using welretec.Services.WebSocket;
using welretec.Tests.Orders;
using welretec.ViewModels.Home;
using welretec.ViewModels.Update;
using welretec.Views.Common;
using welretec.Views.Home;

namespace welretec.Tests.Home;

/// <summary>
/// The home screen as MainWindowViewModel opens it for store 70001: HomeViewModel on the live order link and the
/// stand-in's APIs, drawn by HomeView (found by the program's ViewLocator) in a headless window with the program's App.
/// Every test puts the store's operation back to the seed (ACTIVE, OPEN) before and after.
/// </summary>
[Collection("server")]
public sealed class HomeScreenTests
{
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Titles of the first notice page in seed order; the pager test expects them again after
    /// returning from the last page.
    /// </summary>
    private static readonly string[] FirstPage = ["POS 사용 가이드가 새로 나왔어요", "12월 정기 점검 안내", "연말 픽업 주문 프로모션 안내"];
    private readonly StubServerFixture _server;

    public HomeScreenTests(StubServerFixture server) => _server = server;

    [AvaloniaFact]
    public Task Home_draws_the_stores_counts_status_and_first_notices_and_recounts_on_order_events() => WithHome(async (window, _) =>
    {
        // Counts are read first, so expectations are offsets from whatever the shared server
        // already holds: Drawn(before.New + 1, before.CanceledToday) expects exactly one more new
        // order with the other three counts unchanged.
        var before = await (await OrderStand.ApiAsync(_server)).GetOrderCountAsync();
        (string, string, string, string) Drawn(int newOrders, int canceled) =>
            ($"{newOrders}", $"{before.InProgress}", $"{before.PickupCompletedToday}", $"{canceled}");
        Assert.Equal(Drawn(before.New, before.CanceledToday), Counts(window));
        Assert.Equal("영업중", Status(window));
        Assert.True(Shows(window, "09:00 ~ 22:00 (휴게시간 15:00 ~ 16:00)"));
        Assert.Equal(FirstPage, Titles(window));
        Assert.False(Shows(window, "등록된 공지가 없어요") || Shows(window, "KYC 인증 필요"));

        // A notice row's command, bound through HomeView's name scope, opens that notice in its own window.
        NoticeDetailWindow? detail = null;
        // The command creates the detail window without handing it to the test, so any
        // NoticeDetailWindow whose IsVisible changes is recorded; disposing the subscription stops
        // it catching later windows.
        using (Visual.IsVisibleProperty.Changed.AddClassHandler<NoticeDetailWindow>((w, _) => detail = w))
        {
            await Click(window, window, FirstPage[0]);
            await Until(() => detail is { IsVisible: true }, "the notice's window");
        }
        Assert.Equal(FirstPage[0], detail!.FindControl<TextBlock>("TitleText")!.Text);
        detail.Close();

        // A customer's order arrives on the socket (newOrder), then is cancelled (orderStatusChange): each recounts.
        var (id, _) = await OrderStand.PlaceAsync(_server);
        await Until(() => Counts(window) == Drawn(before.New + 1, before.CanceledToday), "the new order counted");
        await OrderStand.CustomerCancelAsync(_server, id);
        await Until(() => Counts(window) == Drawn(before.New, before.CanceledToday + 1), "the cancelled order counted");
    });

    [AvaloniaFact]
    public Task Pausing_asks_first_closes_the_store_and_each_owner_release_reopens_it() => WithHome(async (window, vm) =>
    {
        // The pause confirmation dialog is already in the visual tree when the screen opens; only
        // its open state changes.
        var dialog = window.GetVisualDescendants().OfType<TempCloseDialog>().Single();

        // Backing out of the question changes nothing.
        await Click(window, Bar(window), "임시 영업 중지");
        Assert.True(vm.OperationStatus.IsTempCloseDialogOpen && Shows(dialog, "다시 주문을 받으려면 임시 영업 중지를 직접 해제해주세요."));
        await Click(window, dialog, "닫기");
        Assert.False(vm.OperationStatus.IsTempCloseDialogOpen);
        Assert.Equal("OPEN", await OperationStatusAsync());

        await Click(window, Bar(window), "임시 영업 중지");
        await Click(window, dialog, "임시 영업 중지");
        // Both conditions are awaited because the confirm click sends the pause and the status
        // refresh arrives later.
        await Until(() => Status(window) == "임시 영업 중지" && !vm.OperationStatus.IsTempCloseDialogOpen, "the paused status");
        Assert.Equal("MANUALLY_CLOSED", await OperationStatusAsync());
        Assert.True(Shows(Bar(window), "사장님이 임시 영업 중지했어요"));

        await Click(window, Bar(window), "영업중으로 변경");
        await Until(() => Status(window) == "영업중", "the reopened status");
        Assert.Equal("OPEN", await OperationStatusAsync());

        // A closure only the POS coming online may lift: pushed on the socket, lifted through order-reception/resume.
        await SwitchAsync(_server, """{"operationStatus":"MANUALLY_CLOSED","manualClosureRelease":"REQUIRES_POS_ONLINE","manualClosureReasonLabel":"POS 연결이 끊겨 중지됐어요"}""");
        await Until(() => Status(window) == "임시 영업 중지" && Shows(window, "POS 연결이 끊겨 중지됐어요"), "the pushed closure");
        await Click(window, Bar(window), "영업중으로 변경");
        await Until(() => Status(window) == "영업중", "order reception resumed");
        Assert.Equal("OPEN", await OperationStatusAsync());
    });

    [AvaloniaFact]
    public Task The_hours_link_and_both_KYC_buttons_open_the_business_pages_in_the_browser() => WithHome(async (window, _) =>
    {
        // Paths the stub records when the app opens them in the browser; the recorded list builds
        // up across tests, so counts taken here make the checks below about new openings only.
        const string hours = "/biz_accounts/70001/manager/home/update/operation_time/", profile = "/profile/70001";
        var (hoursBefore, profileBefore) = (await OpenedAsync(hours), await OpenedAsync(profile));

        await SwitchAsync(_server, """{"operationStatus":"CLOSED"}""");
        await Click(window, Bar(window), "영업시간 설정");
        await Until(async () => await OpenedAsync(hours) == hoursBefore + 1, "the operating-hours page");

        // The status bar's action and the orders card's banner (shown while kycRemainingDays is set).
        await SwitchAsync(_server, """{"status":"INACTIVE","inactiveReasons":["KYC_REQUIRED"],"kycRemainingDays":3}""");
        await Click(window, Bar(window), "KYC 인증");
        await Click(window, window, "KYC 인증하기");
        // Both KYC buttons open the same profile page, so two new openings are expected.
        await Until(async () => await OpenedAsync(profile) == profileBefore + 2, "the store profile page, twice");
    });

    [AvaloniaFact]
    public Task The_notice_pager_steps_through_pages_of_three_and_disables_at_either_end() => WithHome(async (window, vm) =>
    {
        var buttons = window.GetVisualDescendants().OfType<Button>().ToList();
        // The pager buttons are matched by their bound commands rather than by text.
        var prev = buttons.Single(b => b.Command == vm.NoticeList.PrevPageCommand);
        var next = buttons.Single(b => b.Command == vm.NoticeList.NextPageCommand);
        Assert.Equal((false, true), (prev.IsEffectivelyEnabled, next.IsEffectivelyEnabled));

        string[] second = ["영수증 프린터 연결 방법이 바뀌었어요", "임시 영업 중지 기능 안내", "개인정보 처리방침 개정 안내"];
        await Click(window, next);
        await Until(() => Titles(window).SequenceEqual(second) && prev.IsEffectivelyEnabled && next.IsEffectivelyEnabled, "page 2");
        await Click(window, next);
        // The seed holds seven notices: two full pages of three and a last page of one, where Next
        // disables.
        await Until(() => Titles(window).SequenceEqual(["웰레텍 POS 서비스를 시작해요"]) && !next.IsEffectivelyEnabled, "the last page");
        await Click(window, prev);
        await Until(() => Titles(window).SequenceEqual(second), "back to page 2");
        await Click(window, prev);
        await Until(() => Titles(window).SequenceEqual(FirstPage) && !prev.IsEffectivelyEnabled, "back to page 1");
    });

    /// <summary>Opens the home screen as MainWindowViewModel does (its order link connected, its update view model) and
    /// checks no binding of the screen failed while the body ran.</summary>
    private async Task WithHome(Func<Window, HomeViewModel, Task> body)
    {
        var account = await OrderStand.AccountAsync(_server);
        // Resetting before connecting lets the first status load see the seed, whatever an earlier
        // test left.
        await SwitchAsync(_server, "{}");
        using var link = new OrderEventService();
        await link.ConnectAsync(account);
        var vm = new HomeViewModel(new NavigationService(), account, link, appUpdate: new AppUpdateViewModel(new UpdateService()));
        // Only errors whose data context is the home view model, its status view model or a notice
        // item are collected; after the body they fail the test with every entry listed.
        using var errors = new BindingErrorLog(dc => dc == vm || dc == vm.OperationStatus || dc is NoticeItem);
        var window = new Window { Width = 1280, Height = 800, Content = vm };
        window.Show();
        try
        {
            await vm.InitializeTask;
            // InitializeTask finishing does not mean the notices are drawn, so the body starts
            // only once a notice row is visible.
            await Until(() => Titles(window).Length > 0, "the notices drawn");
            await body(window, vm);
            Assert.True(errors.Entries.IsEmpty, string.Join("\n", errors.Entries));
        }
        finally
        {
            // Runs even when the body or the binding check throws, leaving the link disconnected
            // and store 70001 back at its seed for the next test.
            vm.OnNavigationLeave();
            await link.DisconnectAsync();
            window.Close();
            await SwitchAsync(_server, "{}");
        }
    }

    /// <summary>Sets store 70001's operation info on the stand-in, from the seed (reset) plus the given fields.</summary>
    internal static async Task SwitchAsync(StubServerFixture server, string fields)
    {
        // Splices the caller's fields after "reset":true by dropping their opening brace: "{}"
        // gives {"reset":true}, and {"operationStatus":"CLOSED"} gives
        // {"reset":true,"operationStatus":"CLOSED"}. The fields must be a JSON object.
        var json = "{\"reset\":true" + (fields == "{}" ? "}" : "," + fields[1..]);
        using var resp = await Http.PostAsync($"{server.Url}/stub/stores/{OrderStand.StoreId}/operation",
            new StringContent(json, Encoding.UTF8, "application/json"));
        // The message carries the sent JSON and the server's reply, so a rejected switch shows
        // why.
        Assert.True(resp.IsSuccessStatusCode, json + " → " + await resp.Content.ReadAsStringAsync());
    }

    private async Task<string> OperationStatusAsync()
    {
        using var doc = JsonDocument.Parse(await Http.GetStringAsync($"{_server.Url}/stub/stores/{OrderStand.StoreId}/operation"));
        return doc.RootElement.GetProperty("data").GetProperty("operationStatus").GetString()!;
    }

    private async Task<int> OpenedAsync(string path) =>
        (await Http.GetFromJsonAsync<string[]>(_server.Url + "/stub/opened"))!.Count(u => u == path);

    private static OperationStatusBar Bar(Window window) => window.GetVisualDescendants().OfType<OperationStatusBar>().Single();

    /// <summary>The status bar's label (its Grid.Column 1 text).</summary>
    private static string? Status(Window window) =>
        Bar(window).GetVisualDescendants().OfType<TextBlock>().Single(t => Grid.GetColumn(t) == 1).Text;

    private static bool Shows(Visual scope, string text) =>
        scope.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text && t.IsEffectivelyVisible);

    /// <summary>The four counts of the orders card, read from the text beside each label.</summary>
    private static (string?, string?, string?, string?) Counts(Window window)
    {
        string? Count(string label)
        {
            // Finds the TextBlock holding the label, then its enclosing Grid, and returns that
            // grid's column-1 TextBlock; a label not present exactly once throws.
            var row = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == label).FindAncestorOfType<Grid>()!;
            return row.Children.OfType<TextBlock>().Single(t => Grid.GetColumn(t) == 1).Text;
        }
        return (Count("신규 주문"), Count("조리 중 주문"), Count("전달 완료 주문"), Count("취소 주문"));
    }

    /// <summary>
    /// Notice rows are buttons with the noticeRow class whose content is a TextBlock holding the
    /// title; the cast throws if a row holds anything else.
    /// </summary>
    private static string[] Titles(Window window) =>
        [.. window.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("noticeRow") && b.IsEffectivelyVisible)
            .Select(b => ((TextBlock)b.Content!).Text!)];

    /// <summary>Presses, with the mouse, the visible button in scope showing the text, once it is enabled.</summary>
    private static async Task Click(Window window, Visual scope, string text)
    {
        Button? button = null;
        // The button may appear later, so the search is retried; SingleOrDefault throws when two
        // visible buttons in scope show the same text, which is why callers narrow the scope to
        // the bar or the dialog.
        await Until(() => (button = scope.GetVisualDescendants().OfType<Button>().SingleOrDefault(b => b.IsEffectivelyVisible
            && (b.Content as string == text || (b.Content as TextBlock)?.Text == text))) != null, "the button " + text);
        await Click(window, button!);
    }

    private static async Task Click(Window window, Button button)
    {
        await Until(() => button.IsEffectivelyEnabled, "the button enabled");
        // Presses at the button's centre in window coordinates, so the click reaches it through
        // the window's hit testing like a real mouse.
        var at = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    private static Task Until(Func<bool> condition, string what) => Until(() => Task.FromResult(condition()), what);

    /// <summary>Runs the UI thread's jobs (layout included) until the condition holds, up to OrderStand.Timeout.</summary>
    private static async Task Until(Func<Task<bool>> condition, string what)
    {
        // Each round runs the UI jobs and tests the condition before the deadline, so the test
        // made when time runs out still counts; between rounds it waits 20 ms.
        for (var deadline = DateTime.UtcNow + OrderStand.Timeout; ; await Task.Delay(20))
        {
            Dispatcher.UIThread.RunJobs();
            if (await condition()) return;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("timed out waiting for " + what);
        }
    }
}
