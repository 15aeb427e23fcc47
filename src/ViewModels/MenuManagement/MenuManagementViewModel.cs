/*
 * Drives the menu management screen. At construction it loads display categories sorted by
 * DisplayOrder, selects the first one and fetches its menus. It then polls every 15 seconds to
 * re-fetch the selected category. Each fetch is merged into the existing MenuItems so card
 * instances and their order survive, and items being updated keep their local state. Status toasts
 * clear themselves after 3 seconds unless a newer toast replaces them. OnNavigationLeave ends
 * polling and disposes the menu items. After it runs, the _isDisposed flag makes late fetch
 * results be dropped. GoBack calls it and then returns to the home view, passing along the same
 * services.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using welretec.Models;
using welretec.Services;
using welretec.Services.Api;
using welretec.Services.Auth;
using welretec.Services.Browser;
using welretec.Services.Printer;
using welretec.Services.WebSocket;
using welretec.ViewModels.Home;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace welretec.ViewModels.MenuManagement
{
    /// <summary>
    /// 메뉴 관리 뷰
    /// 카테고리 탭 + 메뉴 카드 그리드, 주문 받기 화면으로 복귀(GoBack) 지원
    /// </summary>
    public partial class MenuManagementViewModel : ViewModelBase, INavigationLeave
    {
        private readonly NavigationService _navigation;
        private readonly AccountInfo _accountInfo;
        private readonly IMenuApiService _api;
        private readonly IOrderEventService? _eventService;
        private readonly AppSettingsService? _appSettings;
        private readonly PrinterService? _printerService;

        public ObservableCollection<CategoryItemViewModel> DisplayCategories { get; } = new();
        public ObservableCollection<MenuItemViewModel> MenuItems { get; } = new();

        [ObservableProperty] private bool _isLoading = true;
        [ObservableProperty] private string? _selectedCategoryId;

        /// <summary>
        /// These computed flags raise no change notification by themselves, so the code raises them
        /// manually after loading and after each reload.
        /// </summary>
        public bool HasNoCategories => !IsLoading && DisplayCategories.Count == 0;
        /// <summary>
        /// True only when categories exist but the selected one returned no menus, so it never
        /// shows at the same time as HasNoCategories.
        /// </summary>
        public bool HasNoMenus => !IsLoading && DisplayCategories.Count > 0 && MenuItems.Count == 0;

        [ObservableProperty] private string? _statusMessage;
        [ObservableProperty] private bool _statusIsError;

        /// <summary>최초 데이터 로딩 Task</summary>
        public Task InitializeTask { get; }

        // 라이브 동기화(주기 폴링)
        private DispatcherTimer? _pollTimer;
        /// <summary>
        /// A non-null timer is the polling state; StopPolling sets it back to null.
        /// </summary>
        internal bool IsPolling => _pollTimer != null;
        private bool _isDisposed;

        // 토스트 취소 토큰
        private int _toastSeq;

        /// <summary>
        /// Convenience constructor that builds the default API service from accountInfo; the other
        /// overload accepts any IMenuApiService.
        /// </summary>
        public MenuManagementViewModel(
            NavigationService navigation,
            AccountInfo accountInfo,
            IOrderEventService? eventService = null,
            AppSettingsService? appSettings = null,
            PrinterService? printerService = null)
            : this(navigation, accountInfo,
                   new MenuApiService(new ApiClient(accountInfo)),
                   eventService, appSettings, printerService)
        {
        }

        public MenuManagementViewModel(
            NavigationService navigation,
            AccountInfo accountInfo,
            IMenuApiService api,
            IOrderEventService? eventService = null,
            AppSettingsService? appSettings = null,
            PrinterService? printerService = null)
        {
            _navigation = navigation;
            _accountInfo = accountInfo;
            _api = api;
            _eventService = eventService;
            _appSettings = appSettings;
            _printerService = printerService;

            // Loading starts immediately and is not awaited here; callers await InitializeTask to
            // know when the first category's menus are in.
            InitializeTask = InitializeAsync();
        }

        /// <summary>홈으로 돌아갈 때 넘겨주는 업데이트 상태(홈의 업데이트 배너).</summary>
        public Update.AppUpdateViewModel? AppUpdate { get; init; }

        /// <summary>디자인 타임 전용 생성자 (XAML 미리보기 지원) — 실제 의존성 없이 빈 ViewModel 제공</summary>
        public MenuManagementViewModel()
            : this(new NavigationService(), new AccountInfo())
        {
        }

        /// <summary>최초 데이터 로딩: display-categories → search</summary>
        private async Task InitializeAsync()
        {
            try
            {
                var categories = await _api.GetDisplayCategoriesAsync();
                DisplayCategories.Clear();
                foreach (var category in categories.OrderBy(c => c.DisplayOrder))
                    DisplayCategories.Add(new CategoryItemViewModel(category));

                // With no categories, nothing is selected and polling never starts.
                if (DisplayCategories.Count > 0)
                {
                    // The first menu load finishes before polling starts, so the first tick does
                    // not race the initial fetch.
                    await SelectCategoryAsync(DisplayCategories[0].Id);
                    StartPolling();
                }
            }
            catch (Exception ex)
            {
                ShowStatus("카테고리를 불러오지 못했어요.", true);
                AppLogger.Error("MenuManagement", $"LoadCategories failed: {ex.Message}");
            }
            finally
            {
                // Runs on success and failure alike, so the empty-state flags are re-evaluated
                // even when the category request throws.
                IsLoading = false;
                OnPropertyChanged(nameof(HasNoCategories));
                OnPropertyChanged(nameof(HasNoMenus));
            }
        }

        public async Task SelectCategoryAsync(string categoryId)
        {
            // Re-selecting the current tab is a no-op only if menus are loaded; an empty list (for
            // example after a failed fetch) triggers a retry.
            if (SelectedCategoryId == categoryId && MenuItems.Count > 0) return;
            SelectedCategoryId = categoryId;
            foreach (var c in DisplayCategories)
                c.IsSelected = c.Id == categoryId;
            await ReloadMenusAsync();
        }

        /// <summary>현재 카테고리 메뉴 조회 + 머지(수정 중인 항목은 서버값 무시, 기존 순서 유지)</summary>
        public async Task ReloadMenusAsync()
        {
            // The category is captured before the await, so a tab switch during the request can be
            // detected afterwards.
            var categoryId = SelectedCategoryId;
            if (string.IsNullOrEmpty(categoryId)) return;
            try
            {
                var fetched = await _api.SearchMenusAsync(categoryId);
                // Results that arrive after leaving the screen or after switching tabs are
                // discarded, so they never overwrite the newer category's cards.
                if (_isDisposed || SelectedCategoryId != categoryId) return; // 화면 이탈/탭 전환 후 도착한 결과 무시

                MergeMenus(fetched);
            }
            catch (Exception ex)
            {
                AppLogger.Error("MenuManagement", $"LoadMenus({categoryId}) failed: {ex.Message}");
                if (_isDisposed || SelectedCategoryId != categoryId) return;

                ShowStatus("메뉴를 불러오지 못했어요.", true);
            }
            finally
            {
                OnPropertyChanged(nameof(HasNoMenus));
            }
        }

        /// <summary>
        /// The merge updates matching ids in place, appends new ids at the end and removes missing
        /// ones. For example, if the list holds [A, B] and the server returns [B, C], the result is
        /// [B, C], with B's card instance reused.
        /// </summary>
        private void MergeMenus(List<Menu> incoming)
        {
            var existing = MenuItems.ToDictionary(x => x.Id);
            var incomingIds = new HashSet<string>();
            foreach (var menu in incoming)
            {
                incomingIds.Add(menu.Id);
                if (existing.TryGetValue(menu.Id, out var item))
                {
                    // Cards marked IsUpdating skip the server value, so a poll cannot revert a
                    // status change that is still in flight.
                    if (!item.IsUpdating) item.UpdateFrom(menu);
                }
                else
                {
                    // Each new card gets callbacks that report its status-change result through
                    // this view model's toast.
                    MenuItems.Add(new MenuItemViewModel(menu, _api,
                        status => OnStatusSuccess(status),
                        () => OnStatusError()));
                }
            }
            // Iterates backwards so RemoveAt does not shift indexes that are still to be visited.
            for (int i = MenuItems.Count - 1; i >= 0; i--)
            {
                if (!incomingIds.Contains(MenuItems[i].Id))
                {
                    // Removed cards are disposed before they leave the collection.
                    MenuItems[i].Dispose();
                    MenuItems.RemoveAt(i);
                }
            }
        }

        private void OnStatusSuccess(MenuStatus status)
        {
            ShowStatus($"{StatusLabel(status)} 상태로 변경되었어요.", false);
        }

        private void OnStatusError()
        {
            ShowStatus("메뉴 상태 변경에 실패했어요. 다시 시도해 주세요.", true);
        }

        /// <summary>
        /// Any status outside the three named values falls back to the generic label.
        /// </summary>
        private static string StatusLabel(MenuStatus status) =>
            status switch
            {
                MenuStatus.Open => "판매중",
                MenuStatus.SoldOut => "품절",
                MenuStatus.Close => "메뉴숨김",
                _ => "메뉴"
            };

        public void ShowStatus(string message, bool isError)
        {
            StatusMessage = message;
            StatusIsError = isError;
            // The sequence number lets only the latest toast clear itself. For example, toast 1 at
            // 0s and toast 2 at 2s: at 3s toast 1's timer sees the sequence is 2 and leaves the
            // message; at 5s toast 2's timer clears it.
            var mySeq = ++_toastSeq;
            // The delay continuation is posted back to the UI thread before it touches the bound
            // property.
            Task.Delay(3000).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
            {
                if (_toastSeq == mySeq) StatusMessage = null;
            }));
        }

        private void StartPolling()
        {
            // Prevents a second timer and any restart after the screen has been left.
            if (_isDisposed || _pollTimer != null) return;
            // DispatcherTimer ticks on the UI thread, so the reload touches the collections on
            // that thread.
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _pollTimer.Tick += OnPollTick;
            _pollTimer.Start();
        }

        private void StopPolling()
        {
            if (_pollTimer == null) return;
            // The handler is detached before the timer is dropped, so a stopped timer can no
            // longer trigger reloads.
            _pollTimer.Tick -= OnPollTick;
            _pollTimer.Stop();
            _pollTimer = null;
        }

        private void OnPollTick(object? sender, EventArgs e)
        {
            // Fire-and-forget; ReloadMenusAsync logs and reports its own failures.
            _ = ReloadMenusAsync();
        }

        [RelayCommand]
        private async Task SelectCategory(string? categoryId)
        {
            if (string.IsNullOrEmpty(categoryId)) return;
            await SelectCategoryAsync(categoryId);
        }

        [RelayCommand]
        private void OpenMenuManagementInBusiness()
        {
            try
            {
                // Failure to open the browser is only logged; the user sees no toast.
                BrowserLauncher.OpenUrl(AppConfig.MenuManagementUrl(_accountInfo.CurrentBaId));
            }
            catch (Exception ex)
            {
                AppLogger.Error("MenuManagement", $"OpenMenuManagementInBusiness failed: {ex.Message}");
            }
        }

        /// <summary>사이드바 "주문 받기" — 메뉴 관리 화면을 떠나 주문 받기(홈)로 복귀.</summary>
        [RelayCommand]
        private void GoBack()
        {
            // Leaving first stops polling and disposes the cards before the home view takes over.
            OnNavigationLeave();
            _navigation.NavigateTo(new HomeViewModel(_navigation, _accountInfo, _eventService, _appSettings, _printerService, AppUpdate));
        }

        public void OnNavigationLeave()
        {
            // Safe to call repeatedly; setting the flag also makes any in-flight reload discard
            // its result.
            if (_isDisposed) return;
            _isDisposed = true;
            StopPolling();
            foreach (var m in MenuItems)
                m.Dispose();
        }
    }
}
