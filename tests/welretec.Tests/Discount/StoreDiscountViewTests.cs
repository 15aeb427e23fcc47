using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using welretec.Models;
using welretec.Services;
using welretec.Services.Api;
using welretec.Tests.Orders;
using welretec.ViewModels.Discount;
using welretec.Views.Discount;

namespace welretec.Tests.Discount;

/// <summary>
/// The store discount screen on store 70001 of the stand-in (no discount in the seed; cheapest menu 3,200원,
/// median of the open menus 4,750원; support rule: half of the owner's value, 90,000원 of budget).
/// </summary>
[Collection("server")]
public class StoreDiscountViewTests
{
    private readonly StubServerFixture _server;

    public StoreDiscountViewTests(StubServerFixture server) => _server = server;

    [AvaloniaFact]
    public async Task Create_update_and_end_reach_the_stand_in_and_the_view_shows_the_saved_discount_with_its_preview()
    {
        var account = await OrderStand.AccountAsync(_server);
        var api = new StoreApiService(new ApiClient(account));
        try
        {
            // Create: the defaults (1,000원 from 4,000원) stepped to 3,000원 from 5,000원.
            var vm = await OpenAsync(account);
            vm.EnableDiscountCommand.Execute(null);
            vm.IncreaseDiscountValueCommand.Execute(null);
            vm.IncreaseDiscountValueCommand.Execute(null);
            vm.IncreaseMinimumOrderCommand.Execute(null);
            await vm.SubmitCommand.ExecuteAsync(null);
            var created = await api.GetStoreDiscountAsync();
            Assert.NotNull(created);
            Assert.Equal((DiscountMethod.Amount, 3000d, 5000L), (created.Method, created.Value, created.MinimumOrderAmount));
            Assert.Equal("REGISTERED", await api.GetDiscountRewardRegistrationStatusAsync());

            // A new screen loads the saved amount discount, and the view shows it with the stand-in's preview.
            vm = await OpenAsync(account);
            var window = Show(vm);
            await vm.PreviewTask;
            AssertShows(window,
                "3,000원 할인", "5,000원", "가장 저렴한 메뉴는 3,200원 이에요", // form
                "5,000원 이상", "1,500원 선착순 할인", "60명 남음", "2개 자동적용", // customer preview
                "3,000원", "1,500원", "4,500원", "부스팅 60장", // support preview
                "최소 주문 금액을 4,000원까지 낮추면 매력적인 할인으로 보여요.");
            Assert.True(Chip(window, "금액 할인").IsChecked);
            Assert.True(Chip(window, "최소 주문 금액 설정").IsChecked);
            Assert.Contains("medium", Visible<Border>(window).Single(b => b.Classes.Contains("grade")).Classes);

            // Update: 20% with no minimum.
            vm.ChooseRateCommand.Execute(null);
            vm.IncreaseDiscountValueCommand.Execute(null);
            vm.IncreaseDiscountValueCommand.Execute(null);
            vm.ClearMinimumOrderCommand.Execute(null);
            await vm.SubmitCommand.ExecuteAsync(null);
            var updated = await api.GetStoreDiscountAsync();
            Assert.NotNull(updated);
            Assert.Equal((created.Id, DiscountMethod.Rate, 0.2, (long?)null),
                (updated.Id, updated.Method, updated.Value, updated.MinimumOrderAmount));
            await vm.PreviewTask;
            AssertShows(window, "20% 할인", "조건 없음", "10% 선착순 할인", "약", "30%");

            // End: turned off, the discount is deleted.
            vm.DisableDiscountCommand.Execute(null);
            await vm.SubmitCommand.ExecuteAsync(null);
            Assert.Null(await api.GetStoreDiscountAsync());
            AssertShows(window, "할인 없음");
            window.Close();
        }
        finally
        {
            // Back to the seed: no discount, reward step not registered.
            if (await api.GetStoreDiscountAsync() is { } left) await api.DeleteStoreDiscountAsync(left.Id);
            await api.UpdateDiscountRewardRegistrationStatusAsync("NOT_REGISTERED");
        }
    }

    [AvaloniaFact]
    public async Task Steppers_stop_at_their_limits()
    {
        var vm = await OpenAsync(await OrderStand.AccountAsync(_server));
        vm.EnableDiscountCommand.Execute(null);

        // Amount: 1,000 … 15,000.
        Assert.Equal(1000, vm.DiscountValue);
        Assert.False(vm.DecreaseDiscountValueCommand.CanExecute(null));
        Assert.Equal(15000, StepAll(vm.IncreaseDiscountValueCommand, () => vm.DiscountValue));

        // Rate: 5 … 50 (%).
        vm.ChooseRateCommand.Execute(null);
        Assert.Equal(50, StepAll(vm.IncreaseDiscountValueCommand, () => vm.DiscountValue));
        Assert.Equal(5, StepAll(vm.DecreaseDiscountValueCommand, () => vm.DiscountValue));

        // Minimum order: 1,000 … 30,000 (the cheapest menu, 3,200원, is below 30,000).
        Assert.Equal(30000, StepAll(vm.IncreaseMinimumOrderCommand, () => vm.MinimumOrderAmountValue));
        Assert.Equal(1000, StepAll(vm.DecreaseMinimumOrderCommand, () => vm.MinimumOrderAmountValue));
        vm.OnNavigationLeave();
    }

    private static async Task<StoreDiscountViewModel> OpenAsync(AccountInfo account)
    {
        var vm = new StoreDiscountViewModel(new NavigationService(), account,
            new StoreApiService(new ApiClient(account)), new MenuApiService(new ApiClient(account)))
        {
            PreviewDebounceMs = 0,
        };
        await vm.InitializeTask;
        Assert.False(vm.LoadFailed);
        return vm;
    }

    /// <summary>Steps while the command allows it (at most 100 times) and returns where the value stopped.</summary>
    private static long StepAll(IRelayCommand command, Func<long> value)
    {
        for (var i = 0; i < 100 && command.CanExecute(null); i++) command.Execute(null);
        Assert.False(command.CanExecute(null));
        return value();
    }

    private static Window Show(StoreDiscountViewModel vm)
    {
        var window = new Window { Width = 1280, Height = 2000, Content = new StoreDiscountView { DataContext = vm } };
        window.Show();
        return window;
    }

    /// <summary>Every text is on a visible TextBlock (the missing ones are named on failure).</summary>
    private static void AssertShows(Window window, params string[] texts) =>
        Assert.Empty(texts.Except(Visible<TextBlock>(window).Select(t => t.Text)));

    private static RadioButton Chip(Window window, string label) =>
        Visible<RadioButton>(window).Single(r => r.Content as string == label);

    private static IEnumerable<T> Visible<T>(Window window) where T : Control
    {
        Dispatcher.UIThread.RunJobs();
        return window.GetVisualDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible);
    }
}
