/*
 * Drives the home screen: it loads order counts, store operation status and the notice list
 * together at construction, then keeps them current from socket events until the user navigates
 * away. Order events, operation events and socket (re)connection are each posted to the UI thread,
 * and each one triggers a reload rather than applying the event's payload. A shared _hasLeft flag
 * is set by UnsubscribeEvents and never cleared, so late callbacks and the first polling start do
 * nothing after leaving. Every navigation command unsubscribes first, then hands the same shared
 * services and AppUpdate to the next view model.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using welretec.Services;
using welretec.Services.Api;
using welretec.Services.Browser;
using welretec.Services.Notification;
using welretec.Services.Printer;
using welretec.Services.WebSocket;
using welretec.ViewModels.Common;
using welretec.ViewModels.Settings;
using welretec.Models;
using welretec.ViewModels.Update;
using welretec.Views.Home;

namespace welretec.ViewModels.Home;

public partial class HomeViewModel : ViewModelBase, INavigationLeave
{
    /// <summary>OperationStatusViewModel 초기 로드 Task — 테스트에서 상태 확인 전 대기용으로 사용.</summary>
    internal Task InitializeTask { get; }

    private readonly NavigationService _navigation;
    private readonly AccountInfo _accountInfo;
    private readonly IOrderApiService _orderApi;
    /// <summary>
    /// Needed in addition to unsubscribing, because removing handlers does not cancel dispatcher
    /// posts that are already queued.
    /// </summary>
    private bool _hasLeft;
    private readonly IOrderEventService? _eventService;
    private readonly AppSettingsService? _appSettings;
    private readonly PrinterService? _printerService;

    [ObservableProperty] private int _newOrderCount;
    [ObservableProperty] private int _cookingOrderCount;
    [ObservableProperty] private int _completedOrderCount;
    [ObservableProperty] private int _canceledOrderCount;
    [ObservableProperty] private bool _isLoading = true;
    public OperationStatusViewModel OperationStatus { get; }
    public NoticeListViewModel NoticeList { get; }
    public AppUpdateViewModel AppUpdate { get; }
    public HomeViewModel(NavigationService navigation, AccountInfo accountInfo, IOrderEventService? eventService = null, AppSettingsService? appSettings = null, PrinterService? printerService = null, AppUpdateViewModel? appUpdate = null, IOrderApiService? orderApi = null, IStoreApiService? storeApi = null, INoticeApiService? noticeApi = null)
    {
        _navigation = navigation;
        _accountInfo = accountInfo;
        _eventService = eventService;
        _appSettings = appSettings;
        _printerService = printerService;
        AppUpdate = appUpdate!;

        // One ApiClient built from the account backs every default API service, and each injected
        // service replaces only its own default, so tests can substitute any subset.
        var apiClient = new ApiClient(accountInfo);
        _orderApi = orderApi ?? new OrderApiService(apiClient);
        // CurrentBaId is read once here and passed by value, so the status model uses the
        // account's value at construction time.
        OperationStatus = new OperationStatusViewModel(storeApi ?? new StoreApiService(apiClient), accountInfo.CurrentBaId);
        // OpenNoticeDetail is passed in as a callback, so the notice list opens windows without
        // referencing any window type.
        NoticeList = new NoticeListViewModel(noticeApi ?? new NoticeApiService(apiClient), OpenNoticeDetail);

        // Without an event service nothing reloads counts after the initial load; only
        // operation-status polling keeps running.
        if (_eventService != null)
        {
            _eventService.NewOrder += OnOrderEvent;
            _eventService.OrderStatusChange += OnOrderEvent;
            _eventService.OperationStatusChange += OnOperationEvent;
            // 소켓이 (재)연결되면 운영 상태를 다시 조회해 최신 값으로 맞춤.
            _eventService.Connected += OnSocketConnected;
        }

        // The constructor starts this and does not await it; tests await InitializeTask before
        // checking state.
        InitializeTask = InitializeAsync();
    }

    /// <summary>Avalonia 장식자 코드가 파라미터 없는 생성자를 요구하므로 유지하는 설계 타임 전용 생성자.
    /// <para>실사용(DI)에서는 의존성이 주입된 생성자를 통해 생성되므로 이 생성자는 호출되지 않는다.
    /// 기본 인자값(기본 NavigationService, 기본 AccountInfo 등)으로 채워진 stub을 만들어 실행 가능한 상태를 보장한다.</para>
    /// </summary>
    public HomeViewModel() : this(new NavigationService(), new AccountInfo()) { }

    private void OpenNoticeDetail(NoticeItem notice)
    {
        // Posted because windows must be created on the UI thread. The window opens modal over the
        // main window when a desktop lifetime provides one; otherwise it opens as a standalone
        // window.
        Dispatcher.UIThread.Post(() =>
        {
            var owner = (Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            var window = new NoticeDetailWindow(notice);
            if (owner != null) window.ShowDialog(owner);
            else window.Show();
        });
    }

    /// <summary>
    /// Events may be raised off the UI thread, so the reload is marshalled there. Each event
    /// triggers one full count request and nothing is coalesced. Discarding the task is tolerable
    /// because the load catches its own errors. A callback that runs after the screen is left does
    /// nothing.
    /// </summary>
    private void OnOrderEvent(object? sender, Models.SocketEvent e) =>
        Dispatcher.UIThread.Post(() => { if (!_hasLeft) _ = LoadOrderCountAsync(); });

    /// <summary>
    /// The returned task is discarded, and the same leave guard applies as for order events.
    /// </summary>
    private void OnOperationEvent(object? sender, Models.SocketEvent e) =>
        Dispatcher.UIThread.Post(() => { if (!_hasLeft) OperationStatus.LoadAsync(); });

    private void OnSocketConnected(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() =>
        {
            if (_hasLeft) return;
            OperationStatus.RefreshAfterSocketConnectedAsync();
        });

    private async Task InitializeAsync()
    {
        // The three loads run concurrently. LoadOrderCountAsync and NoticeList.LoadAsync catch
        // their own errors, so those two never fault the WhenAll.
        await Task.WhenAll(LoadOrderCountAsync(), OperationStatus.LoadAsync(), NoticeList.LoadAsync());
        // Polling starts only once the first load finishes. If the user left meanwhile,
        // StopPolling has already run, and starting now would leave polling running for a screen
        // nobody shows.
        if (!_hasLeft) OperationStatus.StartPolling();
        // Cleared even after leaving, so the indicator never stays on.
        IsLoading = false;
    }

    private async Task LoadOrderCountAsync()
    {
        try
        {
            // If this throws, the four counts keep their previous values (zero on first load) and
            // the error is only logged.
            var count = await _orderApi.GetOrderCountAsync();
            NewOrderCount = count.New;
            CookingOrderCount = count.InProgress;
            CompletedOrderCount = count.PickupCompletedToday;
            CanceledOrderCount = count.CanceledToday;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Home", $"Order count load failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private void NavigateToOrderManagement()
    {
        // Unsubscribing before navigating stops this instance from reacting to the shared event
        // service that the next screen subscribes to.
        UnsubscribeEvents();
        _navigation.NavigateTo(new OrderManagement.OrderManagementViewModel(_navigation, _accountInfo, _eventService, _printerService, _appSettings) { AppUpdate = AppUpdate });
    }

    [RelayCommand]
    private void NavigateToMenuManagement()
    {
        UnsubscribeEvents();
        _navigation.NavigateTo(new MenuManagement.MenuManagementViewModel(_navigation, _accountInfo, _eventService, _appSettings, _printerService) { AppUpdate = AppUpdate });
    }

    [RelayCommand]
    private void NavigateToStoreDiscount()
    {
        UnsubscribeEvents();
        _navigation.NavigateTo(new Discount.StoreDiscountViewModel(_navigation, _accountInfo, _eventService, _appSettings, _printerService) { AppUpdate = AppUpdate });
    }

    [RelayCommand]
    private void NavigateToSettings(object? tab)
    {
        UnsubscribeEvents();
        // Null when the command has no parameter; otherwise the parameter's string form is used as
        // the tab name.
        var tabName = tab?.ToString();
        // Returning from settings builds a fresh HomeViewModel instead of reusing this one,
        // because this instance is unsubscribed and its _hasLeft stays true.
        _navigation.NavigateTo(new Settings.SettingsViewModel(_navigation, _accountInfo, _appSettings, _printerService, tabName, null, null,
            () => _navigation.NavigateTo(new HomeViewModel(_navigation, _accountInfo, _eventService, _appSettings, _printerService, AppUpdate)),
            NetworkPrinterScanner.Default));
    }

    [RelayCommand]
    private void OpenPosGuide()
    {
        try
        {
            // A failure to open the browser is logged and not shown to the user.
            BrowserLauncher.OpenUrl(AppConfig.PosGuideUrl);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Home", $"OpenPosGuide failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Covers leaving by any route other than this class's own navigation commands.
    /// </summary>
    public void OnNavigationLeave() => UnsubscribeEvents();

    private void UnsubscribeEvents()
    {
        _hasLeft = true;
        OperationStatus.StopPolling();
        if (_eventService != null)
        {
            _eventService.NewOrder -= OnOrderEvent;
            _eventService.OrderStatusChange -= OnOrderEvent;
            _eventService.OperationStatusChange -= OnOperationEvent;
            _eventService.Connected -= OnSocketConnected;
        }
    }
}
