/*
 * Tests the menu status screen end to end, and tests how the view model merges a refresh. Two
 * tests put a MenuManagementView, fed by the shared stub server, into a 1280×800 headless window
 * through ShowAsync. They find rows, chips and tabs by walking the visual tree, and press them
 * with simulated mouse events. Close runs in a finally block so the view model is left and the
 * window closes even when an assertion fails. The third test drives the view model alone through
 * HeldMenus, whose status changes stay pending until the test completes Pending. Helpers call
 * Dispatcher.UIThread.RunJobs before reading the tree so that queued binding and layout work has
 * run.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using welretec.Models;
using welretec.Services;
using welretec.Services.Api;
using welretec.Tests.Orders;
using welretec.ViewModels.MenuManagement;
using welretec.Views.MenuManagement;
using Menu = welretec.Models.Menu;

namespace welretec.Tests.MenuManagement;

/// <summary>
/// The 품절관리 screen: MenuManagementView on a MenuManagementViewModel fed by the stand-in (store 70001), clicked
/// headless; and the view model's merge rules for the 15-second refresh.
/// </summary>
[Collection("server")]
public class MenuManagementTests
{
    /// <summary>
    /// Injected by xUnit. The "server" collection keeps these tests from running in parallel with
    /// other tests that share the same stub server and its seeded data.
    /// </summary>
    private readonly StubServerFixture _server;

    public MenuManagementTests(StubServerFixture server) => _server = server;

    [AvaloniaFact]
    public async Task The_screen_shows_each_category_s_rows_with_price_discount_thumbnail_and_status_chips()
    {
        // ShowAsync has already awaited the first load, so the categories and the first category's
        // rows exist before anything is asserted.
        var (window, vm) = await ShowAsync();
        try
        {
            Assert.Equal(["커피", "음료", "디저트", "시즌 한정"], vm.DisplayCategories.Select(c => c.Name));
            Assert.Equal(["아메리카노", "카페라떼", "바닐라라떼", "콜드브루"], RowNames(window));
            // VisibleTexts keeps only effectively visible TextBlocks, in tree order: name, price
            // column, then the three chip labels. A row without a discount has a single price
            // text.
            Assert.Equal(["아메리카노", "4,500원", "판매중", "품절", "메뉴숨김"], VisibleTexts(Row(window, "아메리카노")));
            // The first price text is built from Inlines, and VisibleTexts joins its runs with
            // single spaces. The original price follows as its own text.
            Assert.Equal(["바닐라라떼", "15% 4,680원", "5,500원", "판매중", "품절", "메뉴숨김"],
                VisibleTexts(Row(window, "바닐라라떼")));
            // The chips come in the order open, sold out, hidden, and exactly one is checked to
            // mirror the row's status.
            Assert.Equal([false, true, false], Chips(window, "콜드브루").Select(c => c.IsChecked == true));
            // The menu picture comes from the stand-in's image URL.
            await OrderStand.Until(() => Row(window, "아메리카노").GetVisualDescendants().OfType<Image>()
                .Single() is { IsEffectivelyVisible: true, Source: not null }, "the thumbnail");
            // This row's Image is in the tree but not visible, so the check is on IsVisible rather
            // than on the control being absent.
            Assert.False(Row(window, "카페라떼").GetVisualDescendants().OfType<Image>().Single().IsVisible);

            // The rows change asynchronously after a tab click, so Until polls instead of
            // asserting at once.
            Click(window, CategoryTab(window, "음료"));
            await OrderStand.Until(() => RowNames(window).SequenceEqual(["복숭아 아이스티", "딸기 스무디", "자몽 에이드"]), "음료");
            Assert.Equal([false, false, true], Chips(window, "딸기 스무디").Select(c => c.IsChecked == true));

            Click(window, CategoryTab(window, "시즌 한정"));
            // RunJobs after HasNoMenus turns true lets the view apply the empty state before the
            // tree is read.
            await OrderStand.Until(() => vm.HasNoMenus, "the empty category");
            Dispatcher.UIThread.RunJobs();
            Assert.Empty(RowNames(window));
            // Both empty-state messages are always in the tree (Text would throw otherwise); only
            // their visibility tells which case the view chose.
            Assert.True(Text(window, "이 카테고리에 메뉴가 없어요").IsEffectivelyVisible);
            // This would be visible only when there are no categories at all, which is not the
            // case here.
            Assert.False(Text(window, "판매중인 메뉴 카테고리가 없어요").IsEffectivelyVisible);
        }
        finally { Close(window, vm); }
    }

    [AvaloniaFact]
    public async Task A_status_chip_changes_the_menu_on_the_stand_in_and_a_refused_change_rolls_back()
    {
        // The view model and window come first, so the row below is read from the loaded list.
        var (window, vm) = await ShowAsync();
        // A separate API client on the same account reads what the server really holds,
        // independent of the view model's copy.
        var api = new MenuApiService(new ApiClient(await OrderStand.AccountAsync(_server)));
        // The row's view model is captured so that IsUpdating can be polled while the change is in
        // flight.
        var row = vm.MenuItems.Single(m => m.Name == "카페라떼");
        try
        {
            // Index 1 is the sold-out chip.
            Click(window, Chips(window, "카페라떼")[1]);
            await OrderStand.Until(() => !row.IsUpdating, "the change to land");
            Assert.Equal(("품절 상태로 변경되었어요.", false), (vm.StatusMessage, vm.StatusIsError));
            Assert.True(Text(window, "품절 상태로 변경되었어요.").IsEffectivelyVisible);
            Assert.Equal([false, true, false], Chips(window, "카페라떼").Select(c => c.IsChecked == true));
            // "810102" is the stub server's id for the row changed above.
            Assert.Equal(MenuStatus.SoldOut, await StandStatus(api, "810102"));

            // With count 1, the stub server refuses exactly the next menu status change.
            await OrderStand.PostAsync(_server, "/stub/menus/fail-next", new { count = 1 });
            var hide = Chips(window, "카페라떼")[2];
            var hideChecked = new List<bool?>();
            // Records every IsChecked change of the hide chip. This proves the chip is checked
            // first and then unchecked, not merely that it ends unchecked.
            hide.PropertyChanged += (_, e) => { if (e.Property == ToggleButton.IsCheckedProperty) hideChecked.Add(hide.IsChecked); };
            Click(window, hide);
            await OrderStand.Until(() => !row.IsUpdating, "the refusal");
            Assert.Equal([true, false], hideChecked); // shown at once, taken back when refused
            Assert.Equal(("메뉴 상태 변경에 실패했어요. 다시 시도해 주세요.", true), (vm.StatusMessage, vm.StatusIsError));
            Assert.Equal([false, true, false], Chips(window, "카페라떼").Select(c => c.IsChecked == true));
            // The refused change left the server at the earlier sold-out value.
            Assert.Equal(MenuStatus.SoldOut, await StandStatus(api, "810102"));
        }
        finally
        {
            // The view model is left first so its refresh stops before the server is reset.
            Close(window, vm);
            // Clears any refusal still queued, so later tests in the collection are not refused.
            await OrderStand.PostAsync(_server, "/stub/menus/fail-next", new { count = 0 });
            // Puts the menu back to Open so later tests see the seeded state.
            await api.UpdateMenuStatusAsync("810102", MenuStatus.Open);
        }
    }

    [AvaloniaFact]
    public async Task A_refresh_keeps_rows_and_their_order_skips_a_row_in_flight_drops_gone_menus_and_appends_new_ones()
    {
        // HeldMenus serves one category holding these three menus, in this order.
        var api = new HeldMenus { Menus = [Menu("a", "A"), Menu("b", "B"), Menu("c", "C")] };
        // The third argument injects the API, so no server is involved in this test.
        var vm = new MenuManagementViewModel(new NavigationService(), new AccountInfo(), api);
        await vm.InitializeTask;
        try
        {
            // The row objects are kept to prove by identity that the reload updates them rather
            // than replacing them.
            var (b, c) = (vm.MenuItems[1], vm.MenuItems[2]);
            // Not awaited: HeldMenus keeps this change pending, so row B is in flight during the
            // reload.
            var change = b.ApplyStatusAsync(MenuStatus.SoldOut);

            // The server now lists C renamed and hidden first, B still open, A gone and D new.
            api.Menus = [Menu("c", "C2", MenuStatus.Close), Menu("b", "B"), Menu("d", "D")];
            // The server's order is now C, B, D.
            await vm.ReloadMenusAsync();

            // The result is B, C2, D. Surviving rows keep their old relative order (B before C)
            // rather than the server's, A is removed, and D is appended at the end.
            Assert.Equal(["B", "C2", "D"], vm.MenuItems.Select(m => m.Name));
            Assert.Same(b, vm.MenuItems[0]);
            Assert.Same(c, vm.MenuItems[1]);
            // A row that is not updating takes the server's status and name.
            Assert.Equal(MenuStatus.Close, c.Status);
            Assert.Equal(MenuStatus.SoldOut, b.Status); // its change is still in flight

            // Completing Pending ends the held update, so B is no longer in flight; every later
            // update then completes at once.
            api.Pending.SetResult();
            await change;
            await vm.ReloadMenusAsync();
            // After the change has landed, the next reload overwrites B with the server's Open.
            Assert.Equal(MenuStatus.Open, b.Status); // landed: the server's value counts again
        }
        finally { vm.OnNavigationLeave(); }
    }

    /// <summary>
    /// Builds the view model on the stub server's account and hosts the view in a fixed-size window
    /// so that rows have real bounds to click.
    /// </summary>
    private async Task<(Window, MenuManagementViewModel)> ShowAsync()
    {
        var vm = new MenuManagementViewModel(new NavigationService(), await OrderStand.AccountAsync(_server));
        var window = new Window { Width = 1280, Height = 800, Content = new MenuManagementView { DataContext = vm } };
        // The window is shown before the load is awaited, so bindings are live while the data
        // arrives.
        window.Show();
        await vm.InitializeTask;
        // Flushes UI work queued by the load so the rows are realized before the caller reads
        // them.
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    /// <summary>
    /// Leaves the view model before closing the window, ending its timed refresh.
    /// </summary>
    private static void Close(Window window, MenuManagementViewModel vm)
    {
        vm.OnNavigationLeave();
        window.Close();
    }

    /// <summary>
    /// Reads the server's full menu list. Single throws if the id is missing or appears twice.
    /// </summary>
    private static async Task<MenuStatus> StandStatus(MenuApiService api, string id) =>
        (await api.GetAllMenusAsync()).Single(m => m.Id == id).Status;

    /// <summary>
    /// The list is found by its Name; Single throws unless there is exactly one such control.
    /// </summary>
    private static ItemsControl MenuList(Window window) =>
        window.GetVisualDescendants().OfType<ItemsControl>().Single(i => i.Name == "MenuItemsControl");

    /// <summary>The row's grid: thumbnail, name, price column and the status chips.</summary>
    private static Grid Row(Window window, string name) =>
        MenuList(window).GetVisualDescendants().OfType<Grid>()
            .Single(g => g.Children.OfType<TextBlock>().Any(t => t.Text == name));

    /// <summary>
    /// Flushes the dispatcher first, so rows produced by a recent change are in the tree.
    /// </summary>
    private static string[] RowNames(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        // A grid counts as a row only if it has exactly one direct TextBlock child;
        // SingleOrDefault throws for a grid with two. Rows lacking one are dropped by the null
        // filter.
        return MenuList(window).GetVisualDescendants().OfType<Grid>()
            .Select(g => g.Children.OfType<TextBlock>().SingleOrDefault()).Where(t => t != null)
            .Select(t => t!.Text ?? "").ToArray();
    }

    /// <summary>
    /// The chips come in tree order: open, sold out, hidden.
    /// </summary>
    private static RadioButton[] Chips(Window window, string name)
    {
        Dispatcher.UIThread.RunJobs();
        return Row(window, name).GetVisualDescendants().OfType<RadioButton>().ToArray();
    }

    /// <summary>
    /// Category tabs are RadioButtons whose Content is the category name as a string.
    /// </summary>
    private static RadioButton CategoryTab(Window window, string name) =>
        window.GetVisualDescendants().OfType<RadioButton>().Single(r => r.Content as string == name);

    /// <summary>
    /// Matches regardless of visibility; Single throws unless exactly one TextBlock has the text.
    /// </summary>
    private static TextBlock Text(Window window, string text)
    {
        Dispatcher.UIThread.RunJobs();
        return window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == text);
    }

    /// <summary>What the user reads in the row, in order; a text of runs joined with single spaces.</summary>
    private static string[] VisibleTexts(Control row) =>
        row.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible)
            .Select(t => t.Inlines is { Count: > 0 } runs
                ? Regex.Replace(string.Concat(runs.OfType<Run>().Select(r => r.Text)), @"\s+", " ")
                : t.Text ?? "")
            .ToArray();

    /// <summary>Presses the control with the mouse, the way the user does.</summary>
    private static void Click(Window window, Control control)
    {
        // The control's centre, in window coordinates; the null-forgiving operator assumes the
        // control is inside the window.
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        // The headless window's own mouse input, so hit testing and the click handlers run as they
        // would for a user.
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // Runs the handlers and bindings the click queued.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Every test menu costs 1000 and is Open unless stated otherwise.
    /// </summary>
    private static Menu Menu(string id, string name, MenuStatus status = MenuStatus.Open) =>
        new() { Id = id, Name = name, Price = 1000, Status = status };

    /// <summary>One category; its menus are whatever the test sets; a status change stays in flight until Pending is set.</summary>
    private sealed class HeldMenus : IMenuApiService
    {
        /// <summary>
        /// The test swaps this list between reloads.
        /// </summary>
        public List<Menu> Menus { get; set; } = [];
        /// <summary>
        /// One completion source is shared by all status changes. Once it is set, every change
        /// completes, including later ones.
        /// </summary>
        public TaskCompletionSource Pending { get; } = new();

        /// <summary>
        /// A single category with id "1"; its menus come from SearchMenusAsync.
        /// </summary>
        public Task<List<DisplayCategory>> GetDisplayCategoriesAsync() =>
            Task.FromResult(new List<DisplayCategory> { new() { Id = "1", Name = "c", DisplayOrder = 1 } });

        /// <summary>
        /// Throws, so the view model code driven here would fail the test if it used this call.
        /// </summary>
        public Task<List<Menu>> GetAllMenusAsync() => throw new NotSupportedException();
        /// <summary>
        /// Ignores the category id. ToList hands the view model a copy, so later edits to Menus
        /// cannot reach rows already loaded.
        /// </summary>
        public Task<List<Menu>> SearchMenusAsync(string displayCategoryId) => Task.FromResult(Menus.ToList());
        /// <summary>
        /// Every change returns the same task, so each one stays pending until Pending is set.
        /// </summary>
        public Task UpdateMenuStatusAsync(string menuId, MenuStatus status) => Pending.Task;
    }
}
