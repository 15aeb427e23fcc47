/*
 * Opens OrderManagementView in a headless 1280×800 window on a view model fed by the stub server.
 * It checks, by visible text, that the code-built order cards, detail pane, discount lines and
 * calendar cells show the order's data. Settle runs the dispatcher and layout three times so that
 * container realization and nested bindings complete. Shows collects every effectively visible,
 * non-empty TextBlock text under a control and requires each expected string as an exact match.
 * Each test seeds its order first, awaits the first load and always leaves the view model and
 * closes the window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using welretec.Models;
using welretec.Services;
using welretec.Tests.Orders;
using welretec.ViewModels.OrderManagement;
using welretec.Views.OrderManagement;

namespace welretec.Tests.OrderManagement;

/// <summary>The order screen opened on an OrderManagementViewModel fed by the stand-in.</summary>
[Collection("server")]
public class OrderManagementViewTests
{
    /// <summary>
    /// Injected by xUnit; the "server" collection keeps these tests from running in parallel with
    /// others on the same stub server.
    /// </summary>
    private readonly StubServerFixture _server;

    public OrderManagementViewTests(StubServerFixture server) => _server = server;

    [AvaloniaFact]
    public async Task A_placed_order_shows_in_new_with_its_detail_and_accepting_moves_it_to_in_progress()
    {
        var account = await OrderStand.AccountAsync(_server);
        var (id, number) = await OrderStand.PlaceAsync(_server); // 아메리카노 4,500원 × 2
        var vm = new OrderManagementViewModel(new NavigationService(), account);
        var view = new OrderManagementView { DataContext = vm };
        var window = new Window { Width = 1280, Height = 800, Content = view };
        window.Show();
        try
        {
            await vm.InitializeTask;
            // The order placed above is in NewOrders after the first load; Single fails if it is
            // missing.
            var order = vm.NewOrders.Single(o => o.Id == id);
            vm.SelectedOrder = order;
            // Settling realizes the list containers that ContainerFromItem reads below.
            Settle(window);

            // The code-built new-order card and the detail pane resolve their bindings on the order.
            var card = view.NewOrdersList.ContainerFromItem(order)!;
            // Quantity 2 at 4,500 gives the 9,000 total.
            Shows(card, "아메리카노", "2개", "9,000원", "수락", "필요");
            // Selection set on the view model reaches the list control.
            Assert.Same(order, view.NewOrdersList.SelectedItem);
            Shows(view.OrderDetailScrollViewer, number, "아메리카노", "2", "9,000원", "당근손님");

            // Accepts the selected order with the view model's preparation time, which the message
            // below states as 15 minutes.
            await vm.AcceptOrderCommand.ExecuteAsync(null);
            Settle(window);

            var accepted = vm.InProgressOrders.Single(o => o.Id == id);
            Assert.DoesNotContain(vm.NewOrders, o => o.Id == id);
            Assert.Equal(OrderStatus.Accepted, (await (await OrderStand.ApiAsync(_server)).GetOrderDetailAsync(id))!.Status);
            // Either value passes, because seconds elapse between the accept and this read.
            Assert.Contains(accepted.RemainingTimeText, new[] { "14분", "15분" });
            Shows(view.InProgressList.ContainerFromItem(accepted)!, "픽업까지", accepted.RemainingTimeText);
            Shows(view, "주문을 수락했어요.\n설정하신 15분 내 조리를 완료해주세요.");
            // The selection moved with the order into the in-progress list.
            Assert.Same(vm.SelectedOrder, view.InProgressList.SelectedItem);

            // A live refresh reloads the lists: the selected order stays selected in its list.
            var selected = vm.SelectedOrder;
            // Assert.Same below requires the very same instance after the reload, in both the view
            // model and the list control.
            await vm.LoadOngoingOrdersAsync();
            Settle(window);
            Assert.Same(selected, vm.SelectedOrder);
            Assert.Same(selected, view.InProgressList.SelectedItem);
        }
        finally
        {
            vm.OnNavigationLeave();
            window.Close();
        }
    }

    /// <summary>The finished card, discount lines and calendar cells are code-built too; a wrong path leaves them blank.</summary>
    [AvaloniaFact]
    public async Task A_finished_order_lists_under_today_with_its_discount_lines_and_the_calendar_shows_its_days()
    {
        var account = await OrderStand.AccountAsync(_server);
        // Seeds a cancelled order with the SOLD_OUT reason: 6,000 minus a 1,000 brand discount,
        // which is the 5,000 checked below.
        var placed = await OrderStand.PostAsync(_server, "/stub/orders", new
        {
            accountId = OrderStand.StoreId, status = "CANCELED", cancelReason = "SOLD_OUT",
            items = new[] { new { name = "치즈케이크", price = 6000, quantity = 1 } },
            discounts = new[] { new { name = "쿠폰", amount = 1000, createdBy = "BRAND" } },
        });
        var id = placed.GetProperty("id").GetString();
        var vm = new OrderManagementViewModel(new NavigationService(), account);
        var view = new OrderManagementView { DataContext = vm };
        var window = new Window { Width = 1280, Height = 800, Content = view };
        window.Show();
        try
        {
            await vm.InitializeTask;
            // The finished tab loads finished orders; the seeded order is among them.
            await vm.SwitchToFinishedTabCommand.ExecuteAsync(null);
            var order = vm.FinishedOrders.Single(o => o.Id == id);
            vm.SelectedOrder = order;
            Settle(window);

            Shows(view.FinishedListBox.ContainerFromItem(order)!, order.OrderNumber, order.OrderedAtText, "취소", "치즈케이크");
            // The discount is created by the brand, so the owner's share shows as 0.
            Shows(view.DiscountLinesControl, "- 브랜드 프로모션", "(점주부담 0원)", "-1,000원");
            Shows(view.OrderDetailScrollViewer, "취소 사유: 품절(재료소진)", "5,000원");

            // The calendar's code-built cells: each day of the month shows its number once, in one colour.
            await vm.SetFinishedDateFilterCommand.ExecuteAsync("3");
            Settle(window);
            // Padding cells show no visible text and are dropped, leaving one entry per real day.
            var days = view.CalendarDaysControl.GetRealizedContainers()
                .Select(cell => cell.GetVisualDescendants().OfType<TextBlock>()
                    .Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList())
                .Where(texts => texts.Count > 0).ToList();
            var today = DateTime.Today;
            // One cell per day of the current month.
            Assert.Equal(DateTime.DaysInMonth(today.Year, today.Month), days.Count);
            // Each day cell shows exactly one visible text.
            Assert.All(days, texts => Assert.Single(texts));
            // Cells are in day order, so index Day − 1 holds today's number.
            Assert.Equal(today.Day.ToString(), days[today.Day - 1][0]);
        }
        finally
        {
            vm.OnNavigationLeave();
            window.Close();
        }
    }

    private static void Settle(Window window)
    {
        // Three passes, because one pass can realize containers whose bindings queue more work.
        for (var i = 0; i < 3; i++)
        {
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
        }
    }

    /// <summary>Each text is on screen in the control: a visible TextBlock shows it.</summary>
    private static void Shows(Control root, params string[] texts)
    {
        // Only effectively visible, non-empty texts count, so hidden or collapsed duplicates
        // cannot satisfy a check.
        var shown = root.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.IsEffectivelyVisible && !string.IsNullOrEmpty(t.Text))
            .Select(t => t.Text!).ToList();
        // Exact matches only; a substring of a longer text does not count.
        foreach (var text in texts) Assert.Contains(text, shown);
    }
}
