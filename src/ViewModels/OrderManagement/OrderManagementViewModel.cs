/*
 * Drives the order management screen by loading ongoing orders from the order API into a new list
 * (payment completed) and an in-progress list (accepted or preparation completed), and by loading
 * finished orders for a chosen day or calendar range. It runs accept, preparation-complete,
 * pickup, cancel, renotify, call and print actions on the selected order, and IsActionLoading
 * keeps the mutating actions from overlapping. Each socket handler posts its reload to the UI
 * thread, and a 30-second timer refreshes elapsed times. Selecting an order starts a detail
 * refresh and a phone-availability probe. Leaving the screen sets _hasLeft, stops the timer and
 * polling, and detaches every handler the constructor attached.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using welretec.Models;
using welretec.Services;
using welretec.Services.Api;
using welretec.Services.Printer;
using welretec.Services.WebSocket;
using welretec.ViewModels.Home;

namespace welretec.ViewModels.OrderManagement;

public partial class OrderManagementViewModel : ViewModelBase, INavigationLeave
{
    private readonly NavigationService _navigation;
    private readonly AccountInfo _accountInfo;
    private readonly IOrderApiService _orderApi;
    /// <summary>
    /// When null, no socket handlers are attached, and PrintAcceptedFallbackAsync never prints
    /// because its connection check needs a non-null service.
    /// </summary>
    private readonly IOrderEventService? _eventService;
    /// <summary>
    /// When null, both manual print commands and the accept-time fallback print return without
    /// doing anything.
    /// </summary>
    private readonly PrinterService? _printerService;
    /// <summary>
    /// When null, PrepTime falls back to the order's suggested minutes or the default, and accept
    /// statistics are not recorded.
    /// </summary>
    private readonly AppSettingsService? _appSettings;

    /// <summary>
    /// Guards only the two manual print commands, one print at a time; it is separate from
    /// IsActionLoading, so a print can run while an order action is in flight.
    /// </summary>
    [ObservableProperty] private bool _isPrinting;

    public OrderManagementViewModel(
        NavigationService navigation,
        AccountInfo accountInfo,
        IOrderEventService? eventService = null,
        PrinterService? printerService = null,
        AppSettingsService? appSettings = null,
        IOrderApiService? orderApi = null,
        IStoreApiService? storeApi = null)
    {
        _navigation = navigation;
        _accountInfo = accountInfo;
        _eventService = eventService;
        _printerService = printerService;
        _appSettings = appSettings;
        // Without an injected order API, one is built over a new ApiClient for this account; the
        // store API handed to OperationStatus is built the same way.
        _orderApi = orderApi ?? new OrderApiService(new ApiClient(accountInfo));
        OperationStatus = new Common.OperationStatusViewModel(
            storeApi ?? new StoreApiService(new ApiClient(accountInfo)),
            accountInfo.CurrentBaId);

        // Initial value only; OnSelectedOrderChanged replaces it as soon as an order is selected.
        PrepTime = Order.DefaultPrepMinutes;

        if (_eventService != null)
        {
            // Each subscription here has a matching removal in UnsubscribeEvents; keep them
            // paired, or the service keeps a reference to this view model and keeps triggering
            // reloads after the screen is gone.
            _eventService.NewOrder += OnOrderEvent;
            _eventService.OrderStatusChange += OnOrderStatusChange;
            _eventService.OngoingOrdersChanged += OnOngoingOrdersChanged;
            _eventService.OperationStatusChange += OnOperationEvent;
            _eventService.Connected += OnSocketConnected;
        }

        // 30second elapsed time update
        _orderTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // DispatcherTimer ticks on the UI thread, so the observable lists can be read here
        // directly; finished orders are not refreshed.
        _orderTimer.Tick += (_, _) =>
        {
            foreach (var order in InProgressOrders)
                order.RefreshTimerDisplay();
            foreach (var order in NewOrders)
                order.RefreshTimerDisplay();
        };
        // Runs from construction and is stopped only in UnsubscribeEvents.
        _orderTimer.Start();

        // The first load starts without being awaited; InitializeTask exposes it so a caller can
        // wait for it.
        InitializeTask = InitializeAsync();
    }

    public Task InitializeTask { get; }

    /// <summary>홈으로 돌아갈 때 넘겨주는 업데이트 상태(홈의 업데이트 배너).</summary>
    public Update.AppUpdateViewModel? AppUpdate { get; init; }

    // For designer
    public OrderManagementViewModel() : this(new NavigationService(), new AccountInfo()) { }

    /// <summary>
    /// 하단 연결 배지가 공유하는 영업 운영 상태.
    /// </summary>
    public Common.OperationStatusViewModel OperationStatus { get; }

    // ─── Socket Event Handlers ──────────────────────

    private void OnOrderEvent(object? sender, SocketEvent e)
        => Dispatcher.UIThread.Post(async () => await LoadOngoingOrdersAsync());

    /// <summary>
    /// When the payload parses as an acceptance-timeout cancellation, a toast naming the order
    /// number is queued ahead of the reload; every other status change only reloads.
    /// </summary>
    private void OnOrderStatusChange(object? sender, SocketEvent e)
    {
        // 수락 안 된 신규 주문 자동 취소 → 토스트 알림
        if (e.Data is { } data &&
            OrderApiService.TryGetAcceptanceTimeoutCancel(data, out var orderNumber))
        {
            Dispatcher.UIThread.Post(() => ShowStatus($"{orderNumber} 주문을 수락하지 않아 자동 취소됐어요.", true));
        }
        Dispatcher.UIThread.Post(async () => await LoadOngoingOrdersAsync());
    }

    private void OnOngoingOrdersChanged(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(async () => await LoadOngoingOrdersAsync());

    // ─── Tab ────────────────────────────────────────

    [ObservableProperty] private bool _isOngoingTab = true;
    /// <summary>
    /// Starts true and is cleared only when InitializeAsync finishes.
    /// </summary>
    [ObservableProperty] private bool _isLoading = true;
    private readonly DispatcherTimer _orderTimer;
    /// <summary>
    /// Set once by UnsubscribeEvents and never reset; checked before polling or the socket re-sync
    /// starts, so neither restarts after the screen is left.
    /// </summary>
    private bool _hasLeft;

    // Orders
    public ObservableCollection<Order> NewOrders { get; } = new();
    public ObservableCollection<Order> InProgressOrders { get; } = new();
    public ObservableCollection<Order> FinishedOrders { get; } = new();

    [ObservableProperty] private Order? _selectedOrder;
    [ObservableProperty] private bool _newSortNewestFirst;
    [ObservableProperty] private bool _inProgressSortNewestFirst;
    /// <summary>
    /// Recomputed on every successful ongoing reload as the sum of both ongoing lists; finished
    /// orders are not counted.
    /// </summary>
    [ObservableProperty] private int _ongoingCount;

    /// <summary>조리 시간 선택 허용 범위 — 5~40분.</summary>
    private const int MinPrepMinutes = 5;
    /// <summary>
    /// The bounds are checked before the 5-minute step, so IncreasePrepTime does nothing at 40 and
    /// turns 35 into 40; DecreasePrepTime does nothing at 5.
    /// </summary>
    private const int MaxPrepMinutes = 40;

    [ObservableProperty]
    private int _prepTime = Order.DefaultPrepMinutes;

    [RelayCommand]
    private void IncreasePrepTime()
    {
        if (PrepTime < MaxPrepMinutes) PrepTime += 5;
    }

    [RelayCommand]
    private void DecreasePrepTime()
    {
        if (PrepTime > MinPrepMinutes) PrepTime -= 5;
    }

    /// <summary>
    /// Shared busy flag for accept, preparation complete, pickup, cancel and renotify. Each checks
    /// it and sets it before its first await, then clears it after its try/catch, so on the UI
    /// thread only one of them runs at a time.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanRenotify))] private bool _isActionLoading;
    [ObservableProperty] private bool _isCancelDialogOpen;
    [ObservableProperty] private bool _isCompletePickupConfirmOpen;
    [ObservableProperty] private bool _isPhoneDialogOpen;
    /// <summary>
    /// Ids already probed. The set is never cleared, so each order id is probed at most once for
    /// the life of this view model, including across reloads.
    /// </summary>
    private readonly HashSet<string> _prefetchedPhoneOrderIds = new();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PhoneDialogBodyText))] private bool _isPhoneLoading;
    [ObservableProperty] private string _phoneNumberText = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PhoneDialogBodyText))] private bool _isSafePhoneNumber;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PhoneDialogBodyText))] private bool _hasPhoneError;

    /// <summary>전화번호 다이얼로그 안내 문구 — Avalonia 바인딩은 Condition 미지원이라 가시성 대신 텍스트로 분기.</summary>
    public string PhoneDialogBodyText =>
        HasPhoneError ? "전화번호를 불러올 수 없어요." :
        IsPhoneLoading ? "고객과 통화할 수 있는 안심번호를 안내해요." :
        IsSafePhoneNumber ? "고객과 통화할 수 있는 안심번호를 안내해요." :
        "고객과 통화할 수 있는 전화번호를 안내해요.";
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _statusIsError;
    /// <summary>
    /// True only while RefreshSelectedOrderAsync re-assigns the selection. It makes
    /// OnSelectedOrderChanged skip resetting PrepTime and starting another detail fetch, which
    /// would otherwise repeat on every refresh.
    /// </summary>
    private bool _suppressDetailRefresh;

    public bool ShowActionBar =>
        SelectedOrder != null && SelectedOrder.Status != OrderStatus.Canceled && SelectedOrder.Status != OrderStatus.PickupCompleted;

    public bool IsPaymentCompleted => SelectedOrder?.Status == OrderStatus.PaymentCompleted;
    public bool IsAccepted => SelectedOrder?.Status == OrderStatus.Accepted;
    /// <summary>
    /// With no order selected, the text falls back to a count of 0 and a maximum of 2.
    /// </summary>
    public string RenotifyButtonText => $"조리완료 재알림({SelectedOrder?.RenotifyCount ?? 0}/{SelectedOrder?.MaxRenotifyCount ?? 2})";
    /// <summary>
    /// Example: a preparation-completed order with RenotifyCount 1 and MaxRenotifyCount 2 can
    /// renotify, and at a count of 2 it cannot.
    /// </summary>
    public bool CanRenotify => !IsActionLoading && SelectedOrder?.Status == OrderStatus.PreparationCompleted
        && (SelectedOrder?.RenotifyCount ?? 0) < (SelectedOrder?.MaxRenotifyCount ?? 2);
    public bool IsPreparationCompleted => SelectedOrder?.Status == OrderStatus.PreparationCompleted;
    public bool IsFinishedDetail => SelectedOrder?.Status is OrderStatus.PickupCompleted or OrderStatus.Canceled;

    /// <summary>
    /// The computed properties read SelectedOrder but are not generated observables, so their
    /// change notifications are raised here by hand.
    /// </summary>
    partial void OnSelectedOrderChanged(Order? value)
    {
        OnPropertyChanged(nameof(ShowActionBar));
        OnPropertyChanged(nameof(IsPaymentCompleted));
        OnPropertyChanged(nameof(IsAccepted));
        OnPropertyChanged(nameof(IsPreparationCompleted));
        OnPropertyChanged(nameof(IsFinishedDetail));
        OnPropertyChanged(nameof(RenotifyButtonText));
        OnPropertyChanged(nameof(CanRenotify));
        // 고객이 예약한 조리 시간을 주문 상세의 조리 시간 선택에 반영
        if (!_suppressDetailRefresh)
            PrepTime = _appSettings?.ResolveDefaultPrepMinutes(value?.SuggestedPreparationMinutes)
                ?? value?.SuggestedPreparationMinutes ?? Order.DefaultPrepMinutes;
        // The phone dialog is closed and emptied on every selection change, so one order's number
        // is never shown for another.
        IsPhoneDialogOpen = false;
        PhoneNumberText = "";
        HasPhoneError = false;
        // The detail fetch is skipped during the suppressed re-selection. The prefetch still runs
        // then, but the id set makes the second call return at once.
        if (value != null && !_suppressDetailRefresh)
            _ = RefreshSelectedOrderAsync(value);
        if (value != null)
            _ = PrefetchPhoneAvailabilityAsync(value);
    }

    /// <summary>
    /// 목록 응답(getOngoingOrders 등) 이 phone 을 `""` 으로 비우거나 `customer`
    /// 를 null 로 주는 경우가 있어 상세 시점에 풀 DTO 로 보강한다.
    /// 선택 주문이 그 사이 바뀌면(reference 불일치) 덮어쓰지 않는다.
    /// </summary>
    private async Task RefreshSelectedOrderAsync(Order stub)
    {
        // Returns quietly on a missing id or a null detail. The reference check after the await
        // discards the result if the selection moved, or a reload replaced the instance, while the
        // request was pending.
        if (string.IsNullOrEmpty(stub.Id)) return;
        var detail = await _orderApi.GetOrderDetailAsync(stub.Id);
        if (detail == null) return;
        if (!ReferenceEquals(SelectedOrder, stub)) return;

        // Customer is always taken from the detail. The other fields keep the stub's value when
        // the detail's value is null, empty or zero; for example, a detail FinalPrice of 0 leaves
        // the stub's price in place.
        stub.Customer = detail.Customer;
        stub.CustomerMemo = detail.CustomerMemo ?? stub.CustomerMemo;
        stub.CancelReason = detail.CancelReason ?? stub.CancelReason;
        stub.OrderItems = detail.OrderItems.Count > 0 ? detail.OrderItems : stub.OrderItems;
        stub.FinalPrice = detail.FinalPrice != 0 ? detail.FinalPrice : stub.FinalPrice;
        stub.TotalPrice = detail.TotalPrice != 0 ? detail.TotalPrice : stub.TotalPrice;
        stub.AcceptedAt = detail.AcceptedAt ?? stub.AcceptedAt;
        stub.SuggestedPreparationMinutes =
            detail.SuggestedPreparationMinutes ?? stub.SuggestedPreparationMinutes;
        stub.SuggestedPreparationBasedOnStoreHistory =
            detail.SuggestedPreparationBasedOnStoreHistory ?? stub.SuggestedPreparationBasedOnStoreHistory;

        // stub.Customer 를 교체해도 선택 항목이 그대로면 LeftColumn 이 탭 버튼 변화만
        // 감지해 고객 이름이 갱신되지 않는다(좌/우분할 전환·완료 직후) — 재선택해 강제 알림
        _suppressDetailRefresh = true;
        // The finally block clears the flag even if a change handler throws, so later selections
        // still refresh their details.
        try { SelectedOrder = null; SelectedOrder = stub; }
        finally { _suppressDetailRefresh = false; }
    }
    /// <summary>
    /// Finished orders default to newest first, while both ongoing lists default to oldest first.
    /// </summary>
    [ObservableProperty] private bool _finishedSortNewestFirst = true;

    /// <summary>
    /// 0, 1 and 2 mean today, yesterday and the day before, used as days back from today in
    /// LoadFinishedOrdersAsync; 3 means the custom calendar range.
    /// </summary>
    [ObservableProperty]
    private int _finishedDateFilter;

    partial void OnFinishedDateFilterChanged(int value)
    {
        OnPropertyChanged(nameof(IsFilterToday));
        OnPropertyChanged(nameof(IsFilterYesterday));
        OnPropertyChanged(nameof(IsFilterDayBefore));
        OnPropertyChanged(nameof(IsFilterPeriod));
    }

    public bool IsFilterToday => FinishedDateFilter == 0;
    public bool IsFilterYesterday => FinishedDateFilter == 1;
    public bool IsFilterDayBefore => FinishedDateFilter == 2;
    public bool IsFilterPeriod => FinishedDateFilter == 3;
    [ObservableProperty] private bool _isFinishedLoading;

    // ─── Calendar ───
    [ObservableProperty] private bool _isCalendarOpen;
    [ObservableProperty] private int _calYear;
    [ObservableProperty] private int _calMonth;
    [ObservableProperty] private string _calMonthLabel = "";
    [ObservableProperty] private string _calHintText = "*최대 90일 기간 설정 가능";
    [ObservableProperty] private bool _calApplyEnabled;
    [ObservableProperty] private bool _calPrevEnabled = true;
    [ObservableProperty] private bool _calNextEnabled;
    [ObservableProperty] private List<CalendarDay> _calendarDays = new();
    [ObservableProperty] private string _calSummaryStart = "YYYY.MM.DD";
    [ObservableProperty] private string _calSummaryEnd = "YYYY.MM.DD";
    [ObservableProperty] private bool _calSummaryStartSet;
    [ObservableProperty] private bool _calSummaryEndSet;
    [ObservableProperty] private string _customRangeLabel = "기간선택";

    /// <summary>
    /// _calRangeStart and _calRangeEnd hold the picker's pending selection, and OpenCalendar and
    /// ResetCalendar clear them. _appliedFrom and _appliedTo are set only by ApplyCalendarAsync and
    /// are what the finished query reads.
    /// </summary>
    private DateTime? _calRangeStart;
    private DateTime? _calRangeEnd;
    private DateTime? _appliedFrom;
    private DateTime? _appliedTo;

    // ─── Socket onConnect re-sync ─
    // 연결/재연결 시 영업 운영 상태 재동기화.

    private void OnSocketConnected(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(() =>
        {
            // A connect event that arrives after leaving is ignored, so no status request starts
            // for a discarded screen.
            if (!_hasLeft)
                _ = OperationStatus.RefreshAfterSocketConnectedAsync();
        });

    // ─── Operation status (socket) ───────────────────

    private async Task InitializeAsync()
    {
        // Orders and operation status load in parallel. Polling starts only if the screen was not
        // left during those awaits, and IsLoading is cleared in either case.
        await Task.WhenAll(LoadOngoingOrdersAsync(), OperationStatus.LoadAsync());
        if (!_hasLeft)
            OperationStatus.StartPolling();
        IsLoading = false;
    }

    private void OnOperationEvent(object? sender, SocketEvent e)
        => Dispatcher.UIThread.Post(async () => await OperationStatus.LoadAsync());

    // ─── Load Orders ────────────────────────────────

    internal async Task LoadOngoingOrdersAsync()
    {
        // Any exception from the fetch, the sorting or the selection restore is logged as a
        // warning and not shown to the user.
        try
        {
            var orders = await _orderApi.GetOngoingOrdersAsync();
            NewOrders.Clear();
            InProgressOrders.Clear();

            // Orders with any other status, such as canceled, are dropped from both lists. The
            // Where and OrderBy calls are lazy and are evaluated by the foreach loops below.
            var newOrders = orders.Where(o => o.Status == OrderStatus.PaymentCompleted);
            var inProgressOrders = orders.Where(o => o.Status == OrderStatus.Accepted || o.Status == OrderStatus.PreparationCompleted);

            // Both sort flags default to false, so each list starts oldest first by OrderedAt.
            newOrders = NewSortNewestFirst
                ? newOrders.OrderByDescending(o => o.OrderedAt)
                : newOrders.OrderBy(o => o.OrderedAt);
            inProgressOrders = InProgressSortNewestFirst
                ? inProgressOrders.OrderByDescending(o => o.OrderedAt)
                : inProgressOrders.OrderBy(o => o.OrderedAt);

            foreach (var order in newOrders) NewOrders.Add(order);
            foreach (var order in inProgressOrders) InProgressOrders.Add(order);
            OngoingCount = NewOrders.Count + InProgressOrders.Count;

            // The selection is restored only on the ongoing tab; while the finished tab is shown,
            // the lists still refresh but its selection is left alone.
            if (IsOngoingTab)
            {
                var currentSelected = SelectedOrder;
                if (currentSelected != null && !string.IsNullOrEmpty(currentSelected.Id))
                {
                    // The lookup is by Id because a reload brings new instances. If the order is
                    // gone, the first new order is selected, else the first in-progress order,
                    // else none. If its status changed, for example it was accepted elsewhere and
                    // moved to in progress, the fresh instance is selected and its detail
                    // refreshed. Otherwise the current instance is kept.
                    var fresh = NewOrders.FirstOrDefault(o => o.Id == currentSelected.Id)
                        ?? InProgressOrders.FirstOrDefault(o => o.Id == currentSelected.Id);
                    if (fresh is null)
                        SelectedOrder = NewOrders.FirstOrDefault() ?? InProgressOrders.FirstOrDefault();
                    else if (fresh.Status != currentSelected.Status)
                        SelectedOrder = fresh;
                    else
                    {
                        // The kept instance takes its fresh copy's place, so the list still holds
                        // the selected order and can show it selected.
                        var list = NewOrders.Contains(fresh) ? NewOrders : InProgressOrders;
                        // SelectedOrder is not reassigned on this path, so OnSelectedOrderChanged
                        // does not fire, and PrepTime, the phone dialog and the local
                        // RenotifyCount stay as they were.
                        list[list.IndexOf(fresh)] = currentSelected;
                    }
                }
                else
                {
                    // A missing selection, or one without an Id, is replaced by the first ongoing
                    // order.
                    SelectedOrder = NewOrders.FirstOrDefault() ?? InProgressOrders.FirstOrDefault();
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("OrderMgmt", $"Selection restore failed: {ex.Message}");
        }
    }

    /// <summary>
    /// 주문 선택 시 백그라운드로 phone-number 가용 여부 체크.
    /// 조회가 실패하면 order.IsPhoneExpired = true 로 마킹 → 버튼 숨김.
    /// 한번 체크한 주문은 _prefetchedPhoneOrderIds 로 캐싱.
    /// </summary>
    private async Task PrefetchPhoneAvailabilityAsync(Order order)
    {
        // The id is added before the call, so a failed probe is not retried. Only success or
        // failure matters here; the returned number is discarded.
        if (string.IsNullOrEmpty(order.Id)) return;
        if (!_prefetchedPhoneOrderIds.Add(order.Id)) return;
        try
        {
            await _orderApi.GetCustomerPhoneNumberAsync(order.Id);
            // 응답 성공 = phone-number 기반 통화 가능 → 버튼 활성
        }
        catch
        {
            // Any exception marks the order expired, which is the same flag a failed call dialog
            // sets.
            order.IsPhoneExpired = true;
        }
    }

    // ─── Tab Switching ──────────────────────────────

    [RelayCommand]
    private void SelectOrder(Order order) => SelectedOrder = order;

    [RelayCommand]
    private void SwitchToOngoingTab()
    {
        // Reloads keep the lists current while the other tab is shown. Clearing the selection lets
        // the next reload auto-select the first ongoing order.
        IsOngoingTab = true;
        SelectedOrder = null;
    }

    [RelayCommand]
    private async Task SwitchToFinishedTabAsync()
    {
        IsOngoingTab = false;
        // The selection is cleared before the finished load so the detail panel doesn't keep
        // showing an ongoing order.
        SelectedOrder = null;
        await LoadFinishedOrdersAsync();
    }

    // ─── Sort ───────────────────────────────────────

    [RelayCommand]
    private async Task ToggleNewSortAsync()
    {
        // Toggling the sort refetches from the server instead of reordering the existing items.
        NewSortNewestFirst = !NewSortNewestFirst;
        await LoadOngoingOrdersAsync();
    }

    [RelayCommand]
    private async Task ToggleInProgressSortAsync()
    {
        InProgressSortNewestFirst = !InProgressSortNewestFirst;
        await LoadOngoingOrdersAsync();
    }

    [RelayCommand]
    private async Task SetFinishedDateFilterAsync(object? filterParam)
    {
        // A null parameter parses as 0 (today), and non-numeric input is ignored. Value 3 only
        // opens the calendar; loading waits for ApplyCalendarAsync.
        if (!int.TryParse(filterParam?.ToString() ?? "0", out var filter)) return;
        if (filter == 3)
        {
            OpenCalendar();
            return;
        }
        FinishedDateFilter = filter;
        await LoadFinishedOrdersAsync();
    }

    // ─── Calendar ───────────────────────────────────

    [RelayCommand]
    private void OpenCalendar()
    {
        // The picker opens on the current month with no pending selection. The filter is set to 3
        // right away so the period option appears selected while the calendar is open.
        var today = DateTime.Today;
        CalYear = today.Year;
        CalMonth = today.Month;
        _calRangeStart = null;
        _calRangeEnd = null;
        UpdateCalMonthLabel();
        UpdateCalNavButtons();
        BuildCalendarDays();
        UpdateCalHint();
        UpdateCalSummary();
        CalApplyEnabled = false;
        IsCalendarOpen = true;
        FinishedDateFilter = 3;
    }

    [RelayCommand]
    private void CloseCalendar()
    {
        IsCalendarOpen = false;
        // If no range was ever applied, the filter reverts to today; otherwise it stays on the
        // previously applied range.
        if (_appliedFrom == null)
            FinishedDateFilter = 0;
    }

    [RelayCommand]
    private void PrevCalendarMonth()
    {
        // Month 1 rolls back to month 12 of the previous year, and NextCalendarMonth rolls month
        // 12 forward to month 1.
        if (CalMonth == 1) { CalYear--; CalMonth = 12; }
        else CalMonth--;
        UpdateCalMonthLabel();
        UpdateCalNavButtons();
        BuildCalendarDays();
    }

    [RelayCommand]
    private void NextCalendarMonth()
    {
        if (CalMonth == 12) { CalYear++; CalMonth = 1; }
        else CalMonth++;
        UpdateCalMonthLabel();
        UpdateCalNavButtons();
        BuildCalendarDays();
    }

    [RelayCommand]
    private void ResetCalendar()
    {
        // Clears only the pending selection and keeps the displayed month.
        _calRangeStart = null;
        _calRangeEnd = null;
        BuildCalendarDays();
        UpdateCalHint();
        UpdateCalSummary();
        CalApplyEnabled = false;
    }

    [RelayCommand]
    private async Task ApplyCalendarAsync()
    {
        // A start without an end is applied as a single day. Example: a start of March 5 alone
        // gives the label "3.05", and March 5 to March 12 gives "3.05 – 3.12".
        if (_calRangeStart == null) return;
        var end = _calRangeEnd ?? _calRangeStart.Value;
        _appliedFrom = _calRangeStart.Value;
        _appliedTo = end;
        CustomRangeLabel = _calRangeStart.Value == end
            ? $"{_calRangeStart.Value:M.dd}"
            : $"{_calRangeStart.Value:M.dd} – {end:M.dd}";
        IsCalendarOpen = false;
        // LoadFinishedOrdersAsync uses the applied range only when the filter is 3.
        FinishedDateFilter = 3;
        await LoadFinishedOrdersAsync();
    }

    /// <summary>
    /// A click with no start, or with a finished range, starts a new range. A click before the
    /// start makes the old start the end. A later click becomes the end only if it is at most 89
    /// days after the start, so a range spans at most 90 days inclusive. Clicking the start itself
    /// gives a one-day range.
    /// </summary>
    public void SelectCalendarDay(CalendarDay day)
    {
        if (day.IsEmpty || day.IsDisabled) return;

        if (_calRangeStart == null || _calRangeEnd != null)
        {
            _calRangeStart = day.Date;
            _calRangeEnd = null;
        }
        else if (day.Date < _calRangeStart.Value)
        {
            // No span check is needed here because every enabled day lies between today minus 89
            // days and today.
            _calRangeEnd = _calRangeStart;
            _calRangeStart = day.Date;
        }
        else
        {
            var diff = (day.Date - _calRangeStart.Value).TotalDays;
            if (diff > 89) return;
            _calRangeEnd = day.Date;
        }

        BuildCalendarDays();
        UpdateCalHint();
        UpdateCalSummary();
        // Every path that reaches this point has set a start, so Apply becomes enabled after any
        // accepted click.
        CalApplyEnabled = _calRangeStart != null;
    }

    /// <summary>
    /// The grid starts on Sunday because DayOfWeek.Sunday is 0. Example: a 30-day month whose first
    /// day is a Wednesday (3) gets 3 leading blanks and 30 days, 33 cells, padded to 35.
    /// </summary>
    private void BuildCalendarDays()
    {
        var today = DateTime.Today;
        // Today minus 89 days gives 90 selectable days including today. Future days are disabled
        // too.
        var earliest = today.AddDays(-89);
        var firstDay = new DateTime(CalYear, CalMonth, 1);
        var daysInMonth = DateTime.DaysInMonth(CalYear, CalMonth);
        var startDow = (int)firstDay.DayOfWeek;

        var days = new List<CalendarDay>();
        for (var i = 0; i < startDow; i++)
            days.Add(new CalendarDay { Day = 0 });

        for (var d = 1; d <= daysInMonth; d++)
        {
            var date = new DateTime(CalYear, CalMonth, d);
            var dow = (int)date.DayOfWeek;
            var cd = new CalendarDay
            {
                Day = d,
                Date = date,
                IsToday = date.Date == today,
                IsDisabled = date.Date > today || date.Date < earliest,
                IsSunday = dow == 0,
                IsSaturday = dow == 6,
            };

            if (_calRangeStart.HasValue)
            {
                var end = _calRangeEnd ?? _calRangeStart.Value;
                // A day is a single point when there is no end, or the end equals the start, in
                // which case the start and end flags land on the same cell.
                var isSingle = !_calRangeEnd.HasValue || _calRangeStart.Value.Date == _calRangeEnd.Value.Date;
                cd.IsRangeStart = date.Date == _calRangeStart.Value.Date;
                cd.IsRangeEnd = date.Date == end.Date;
                cd.IsInRange = date.Date >= _calRangeStart.Value.Date && date.Date <= end.Date;
                cd.IsSinglePoint = isSingle;
            }

            days.Add(cd);
        }

        while (days.Count % 7 != 0)
            days.Add(new CalendarDay { Day = 0 });

        // A new list is assigned so the generated property raises a change notification; changing
        // the existing list in place would not.
        CalendarDays = days;
    }

    private void UpdateCalMonthLabel()
    {
        CalMonthLabel = $"{CalYear}년 {CalMonth:D2}월";
    }

    private void UpdateCalNavButtons()
    {
        var today = DateTime.Today;
        var earliest = today.AddDays(-89);
        // Next is disabled on the current month, and Prev is disabled on the month that contains
        // the earliest selectable day.
        CalNextEnabled = CalYear != today.Year || CalMonth != today.Month;
        CalPrevEnabled = CalYear != earliest.Year || CalMonth != earliest.Month;
    }

    private void UpdateCalHint()
    {
        CalHintText = "*최대 90일 기간 설정 가능";
    }

    private void UpdateCalSummary()
    {
        // The Set flags let the view style the placeholder text differently from a real date.
        CalSummaryStart = _calRangeStart?.ToString("yyyy.MM.dd") ?? "YYYY.MM.DD";
        CalSummaryStartSet = _calRangeStart != null;
        CalSummaryEnd = _calRangeEnd?.ToString("yyyy.MM.dd") ?? "YYYY.MM.DD";
        CalSummaryEndSet = _calRangeEnd != null;
    }

    [RelayCommand]
    private async Task ToggleFinishedSortAsync()
    {
        FinishedSortNewestFirst = !FinishedSortNewestFirst;
        await LoadFinishedOrdersAsync();
    }

    // ─── Load Finished ──────────────────────────────

    private async Task LoadFinishedOrdersAsync()
    {
        // With filter 3 but no applied range, the else branch treats 3 as three days back from
        // today.
        IsFinishedLoading = true;
        try
        {
            DateTime fromDate, toDate;
            if (FinishedDateFilter == 3 && _appliedFrom != null && _appliedTo != null)
            {
                fromDate = _appliedFrom.Value.Date;
                // The window is the start of the first day through the last second of the last
                // day. Example: an applied March 5 to March 12 becomes March 5 00:00:00 through
                // March 12 23:59:59, local time.
                toDate = _appliedTo.Value.Date.AddDays(1).AddSeconds(-1);
            }
            else
            {
                var today = DateTime.Today;
                // Example: filter 1 gives yesterday 00:00:00 through yesterday 23:59:59.
                fromDate = today.AddDays(-FinishedDateFilter);
                toDate = fromDate.AddDays(1).AddSeconds(-1);
            }

            // Local boundaries are converted to UTC ISO strings. At UTC+9, for example, local
            // midnight becomes 15:00 of the previous day in UTC, so the server window matches the
            // store's local day.
            var from = fromDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            var to = toDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            var sortOrder = FinishedSortNewestFirst ? "DESC" : "ASC";

            var result = await _orderApi.GetFinishedOrdersAsync(from, to, sortOrder);
            FinishedOrders.Clear();
            foreach (var order in result)
                FinishedOrders.Add(order);
        }
        catch (Exception ex) { ShowStatus("완료 주문 조회 실패: " + ex.Message, true); }
        // Runs after the catch as well, so the loading flag also clears when the query fails.
        IsFinishedLoading = false;
    }

    // ─── Actions ────────────────────────────────────

    [RelayCommand]
    private async Task AcceptOrderAsync()
    {
        if (IsActionLoading || SelectedOrder == null) return;
        IsActionLoading = true;
        try
        {
            // The order and PrepTime are captured before the await, because a socket-triggered
            // reload or a user click can change either while the call is pending.
            var acceptedOrder = SelectedOrder;
            var acceptedPrepTime = PrepTime;
            await _orderApi.AcceptOrderAsync(acceptedOrder.Id, acceptedPrepTime);
            // 홈 버블(서버가 계산해 보낸 suggestedPreparationMinutes)을 확인하고
            // 수락한 주문에만 오늘 버블 응답 건수로 집계
            if (acceptedOrder.SuggestedPreparationMinutes.HasValue)
                _appSettings?.RecordSuggestBubbleAcceptedToday();
            // 평균 설정 조리 시간 집계 — 수락 성공 후 실제 선택한 분
            _appSettings?.RecordAcceptedPrepMinutes(acceptedPrepTime);
            ShowStatus($"주문을 수락했어요.\n설정하신 {acceptedPrepTime}분 내 조리를 완료해주세요.");
            // The fallback print runs before the reload, which may replace the selected instance.
            await PrintAcceptedFallbackAsync(acceptedOrder);
            await LoadOngoingOrdersAsync();
            // The accepted order is reselected by id in the in-progress list, falling back to the
            // first in-progress order.
            SelectedOrder = InProgressOrders.FirstOrDefault(o => o.Id == acceptedOrder.Id)
                ?? InProgressOrders.FirstOrDefault();
        }
        catch (Exception ex) { ShowStatus("주문 수락 실패: " + ex.Message, true); }
        IsActionLoading = false;
    }

    /// <summary>
    /// 소켓 미연결·폴링 폴백 비활성 상태의 수락 직후 로컬 자동출력 폴백.
    /// 설정 자동출력(마스터/개별)이 켜져 있어도 실출력되도록 강제 출력 — 연결 중에는 호출하지 않아 이중 출력 방지.
    /// </summary>
    private async Task PrintAcceptedFallbackAsync(Order acceptedOrder)
    {
        // Prints only when there is an event service that is disconnected and fallback polling is
        // inactive. The detail is fetched for complete data, and the captured order is used if the
        // detail is null. Failures are logged and not shown to the user.
        if (_printerService == null) return;
        var conn = _eventService;
        var sockOnly = conn != null && !conn.IsConnected && !conn.FallbackPollingActive;
        if (!sockOnly) return;
        try
        {
            AppLogger.Warn("Printer", $"소켓 미연결·폴링 비활성 중 수락 — 로컬 자동출력 폴백: order={acceptedOrder.Id}");
            var detail = await _orderApi.GetOrderDetailAsync(acceptedOrder.Id);
            var target = detail ?? acceptedOrder;
            await _printerService.PrintOrderFormAsync(target, markLog: false,
                applyAutoPrintSettings: false);
            await _printerService.PrintOrderReceiptAsync(target, markLog: false,
                applyAutoPrintSettings: false);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Printer", $"수락 로컬 자동출력 폴백 실패: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task CompletePreparationAsync()
    {
        if (IsActionLoading || SelectedOrder == null) return;
        IsActionLoading = true;
        try
        {
            // Trace: after the reload, the order's status changes from Accepted to
            // PreparationCompleted, so LoadOngoingOrdersAsync selects the fresh instance with the
            // same id, and the lookup below finds it by that id.
            await _orderApi.CompletePreparationAsync(SelectedOrder.Id);
            ShowStatus("조리 완료 처리되었습니다.");
            await LoadOngoingOrdersAsync();
            SelectedOrder = InProgressOrders.FirstOrDefault(o => o.Id == SelectedOrder?.Id)
                ?? InProgressOrders.FirstOrDefault();
        }
        catch (Exception ex) { ShowStatus("조리 완료 처리 실패: " + ex.Message, true); }
        IsActionLoading = false;
    }

    [RelayCommand]
    private async Task CompletePickupAsync()
    {
        if (IsActionLoading || SelectedOrder == null) return;
        // An Accepted order needs the confirmation dialog first; any other status completes the
        // pickup directly.
        if (SelectedOrder.Status == OrderStatus.Accepted)
        {
            // 조리 중(접수) 주문 → 고객 미도착 가능성 안내 다이얼로그
            IsCompletePickupConfirmOpen = true;
            return;
        }
        await DoCompletePickupAsync();
    }

    [RelayCommand]
    private async Task ConfirmCompletePickupAsync()
    {
        // The dialog is closed before the call. DoCompletePickupAsync checks the busy flag and the
        // selection again at this point.
        IsCompletePickupConfirmOpen = false;
        await DoCompletePickupAsync();
    }

    [RelayCommand]
    private void CloseCompletePickupConfirm() => IsCompletePickupConfirmOpen = false;

    private async Task DoCompletePickupAsync()
    {
        if (IsActionLoading || SelectedOrder == null) return;
        IsActionLoading = true;
        try
        {
            await _orderApi.CompletePickupAsync(SelectedOrder.Id);
            ShowStatus("포장 전달 완료 처리되었습니다.");
            // Clearing the selection before the reload makes the reload select the first remaining
            // ongoing order.
            SelectedOrder = null;
            await LoadOngoingOrdersAsync();
        }
        catch (Exception ex) { ShowStatus("픽업 완료 처리 실패: " + ex.Message, true); }
        IsActionLoading = false;
    }

    [RelayCommand]
    private void OpenCancelDialog() => IsCancelDialogOpen = true;

    [RelayCommand]
    private void CloseCancelDialog() => IsCancelDialogOpen = false;

    [RelayCommand]
    private async Task OpenCallDialogAsync()
    {
        if (SelectedOrder == null) return;
        var order = SelectedOrder;
        // The order is captured so a failure marks the order that was asked about, even if the
        // selection changes during the request. Dialog state is reset before the fetch.
        IsPhoneDialogOpen = true;
        IsPhoneLoading = true;
        HasPhoneError = false;
        PhoneNumberText = "";
        try
        {
            var result = await _orderApi.GetCustomerPhoneNumberAsync(order.Id);
            // The safe-number flag and the formatted number are updated only on success; on
            // failure the body text shows the error.
            IsSafePhoneNumber = result.IsSafeNumber;
            PhoneNumberText = CustomerPhoneNumber.Format(result.PhoneNumber);
        }
        catch
        {
            HasPhoneError = true;
            // 번호를 불러오지 못하면 버튼 자체를 숨겨 재시도 여지를 차단.
            order.IsPhoneExpired = true;
        }
        finally
        {
            IsPhoneLoading = false;
        }
    }

    [RelayCommand]
    private void ClosePhoneDialog() => IsPhoneDialogOpen = false;

    [RelayCommand]
    private async Task CancelOrderAsync(string? reason)
    {
        if (IsActionLoading || SelectedOrder == null) return;
        // The cancel dialog is closed before the API call, and the reason is passed on as given,
        // including null.
        IsCancelDialogOpen = false;
        IsActionLoading = true;
        try
        {
            await _orderApi.CancelOrderAsync(SelectedOrder.Id, reason);
            ShowStatus("주문을 취소했습니다.");
            SelectedOrder = null;
            await LoadOngoingOrdersAsync();
        }
        catch (Exception ex) { ShowStatus("주문 취소 실패: " + ex.Message, true); }
        IsActionLoading = false;
    }

    [RelayCommand]
    private async Task RenotifyAsync()
    {
        // CanRenotify already includes !IsActionLoading, so this also rejects a call while another
        // action runs.
        if (!CanRenotify || SelectedOrder == null) return;
        // CanRenotify is true only for a preparation-completed order, so the guard also stops
        // renotify from running alongside another action.
        IsActionLoading = true;
        try
        {
            await _orderApi.RenotifyPreparationCompleteAsync(SelectedOrder.Id);
            // The count is incremented locally only on success. A later reload with an unchanged
            // status keeps this instance, so the count survives the reload.
            SelectedOrder.RenotifyCount++;
            ShowStatus("조리 완료 재알림을 보냈습니다.");
        }
        catch (Exception ex) { ShowStatus("재알림 실패: " + ex.Message, true); }
        IsActionLoading = false;
        // The count lives on the order, which this view model doesn't observe, so both dependent
        // properties are raised by hand.
        OnPropertyChanged(nameof(RenotifyButtonText));
        OnPropertyChanged(nameof(CanRenotify));
    }

    [RelayCommand]
    private void GoBack()
    {
        // Handlers are detached before navigating. The shared services and AppUpdate are passed on
        // to the home screen.
        UnsubscribeEvents();
        _navigation.NavigateTo(new HomeViewModel(_navigation, _accountInfo, _eventService, _appSettings, _printerService, AppUpdate));
    }

    [RelayCommand]
    private async Task PrintOrderFormAsync()
    {
        // The print commands also check IsPrinting, so a second print request is ignored while one
        // is running.
        if (IsPrinting || SelectedOrder == null || _printerService == null) return;
        IsPrinting = true;
        try
        {
            var result = await _printerService.PrintOrderFormAsync(SelectedOrder, manualOnDemand: true);
            // The message and the error flag both come from the print result, so a partial failure
            // is shown as an error.
            ShowStatus(result.ToUserMessage("주문서를 출력했습니다."), !result.AllSucceeded);
        }
        catch (Exception ex)
        {
            ShowStatus("주문서 출력 실패: " + ex.Message, true);
        }
        IsPrinting = false;
    }

    [RelayCommand]
    private async Task PrintReceiptAsync()
    {
        if (IsPrinting || SelectedOrder == null || _printerService == null) return;
        IsPrinting = true;
        try
        {
            var result = await _printerService.PrintOrderReceiptAsync(SelectedOrder, manualOnDemand: true);
            ShowStatus(result.ToUserMessage("영수증을 출력했습니다."), !result.AllSucceeded);
        }
        catch (Exception ex)
        {
            ShowStatus("영수증 출력 실패: " + ex.Message, true);
        }
        IsPrinting = false;
    }

    /// <summary>
    /// Removing a handler that isn't attached does nothing in C#, so the detach step tolerates
    /// running again after GoBack.
    /// </summary>
    public void OnNavigationLeave() => UnsubscribeEvents();

    private void UnsubscribeEvents()
    {
        _hasLeft = true;
        _orderTimer.Stop();
        OperationStatus.StopPolling();
        if (_eventService != null)
        {
            _eventService.NewOrder -= OnOrderEvent;
            _eventService.OrderStatusChange -= OnOrderStatusChange;
            _eventService.OngoingOrdersChanged -= OnOngoingOrdersChanged;
            _eventService.OperationStatusChange -= OnOperationEvent;
            _eventService.Connected -= OnSocketConnected;
        }
    }

    /// <summary>
    /// The message is shown for three seconds and cleared only if it is still the current one.
    /// Example: message A at 0 s and message B at 1 s; A's timer sees B at 3 s and leaves it, and B
    /// clears at 4 s.
    /// </summary>
    private async void ShowStatus(string message, bool isError = false)
    {
        StatusMessage = message;
        StatusIsError = isError;
        await Task.Delay(3000);
        if (StatusMessage == message) StatusMessage = null;
    }
}
