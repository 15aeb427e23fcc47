/*
 * Drives the store's instant discount settings screen. It loads the current discount, menu prices
 * and several optional pieces of performance, brand-promotion and operation data, then fills an
 * editable form from them. Every user edit refreshes a long list of computed display properties in
 * one pass and schedules a debounced server request for a support preview. Saving creates, updates
 * or deletes the discount, then marks the discount reward step as registered. The _initializing
 * flag keeps programmatic form fills from resetting values or starting previews, and _previewSeq
 * with _hasLeft discards async results that are stale or arrive after the screen is left.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using welretec.Models;
using welretec.Services;
using welretec.Services.Api;
using welretec.Services.Printer;
using welretec.Services.WebSocket;
using welretec.ViewModels.Home;

namespace welretec.ViewModels.Discount
{
    public partial class StoreDiscountViewModel : ViewModelBase, INavigationLeave
    {
        /// <summary>
        /// Amount limits are in won. Rate limits are in whole percent: the form holds 10 for ten
        /// percent, and the server receives 0.1.
        /// </summary>
        public const long AmountMax = 15_000;
        public const int RateMax = 50;
        public const int DefaultAmount = 3000;
        public const int DefaultRatePercent = 10;
        public const int AmountStep = 1000;
        public const int RateStep = 5;

        public const long FallbackMinimumOrderAmount = 5000;
        public const long MinimumOrderStep = 1000;
        public const long MinimumOrderMax = 30000;

        /// <summary>
        /// The minimum-order ceiling rises to the cheapest menu price when that is higher. For
        /// example, a lowest price of 35,000 gives 35,000, while a null price gives 30,000.
        /// </summary>
        public long MinimumOrderEffectiveMax => Math.Max(MinimumOrderMax, LowestMenuPrice ?? 0);

        private readonly NavigationService _navigation;
        private readonly AccountInfo _accountInfo;
        private readonly IStoreApiService _api;
        private readonly IMenuApiService? _menuApi;
        private readonly IOrderEventService? _eventService;
        private readonly AppSettingsService? _appSettings;
        private readonly PrinterService? _printerService;

        /// <summary>
        /// Set once the screen is left; initialization and preview runs check it before writing
        /// results.
        /// </summary>
        private bool _hasLeft;
        /// <summary>
        /// Bumped on every preview schedule and on leave. Only the run whose number still matches
        /// may write SupportPreview.
        /// </summary>
        private int _previewSeq;
        /// <summary>
        /// Bumped by each status message, so only the newest message's timer clears it.
        /// </summary>
        private int _toastSeq;

        public StoreDiscount? ExistingDiscount { get; private set; }
        /// <summary>
        /// Started by the constructor, so loading begins as soon as the view model exists; callers
        /// can await it to know loading has ended.
        /// </summary>
        public Task InitializeTask { get; }
        /// <summary>
        /// A value of 0 or less skips the debounce delay entirely.
        /// </summary>
        internal int PreviewDebounceMs { get; set; } = 300;
        /// <summary>
        /// Starts true so change handlers fired while loading neither reset defaults nor request
        /// previews. InitializeAsync clears it in its finally block.
        /// </summary>
        private bool _initializing = true;
        /// <summary>
        /// Holds the most recently started preview run; it stays completed when a preview is
        /// cleared instead of requested.
        /// </summary>
        internal Task PreviewTask { get; private set; } = Task.CompletedTask;

        [ObservableProperty] private bool _isLoading = true;
        [ObservableProperty] private bool _loadFailed;
        [ObservableProperty] private bool _isSubmitting;

        [ObservableProperty] private bool _isDiscountEnabled;

        [ObservableProperty] private bool _isAmount = true;
        /// <summary>
        /// Holds won in amount mode and whole percent in rate mode. Switching modes resets it
        /// through ApplyDefaultsFor.
        /// </summary>
        [ObservableProperty] private long _discountValue = DefaultAmount;

        [ObservableProperty] private bool _isMinimumOrderApplied;
        /// <summary>
        /// Keeps its value even when the minimum order is turned off. MinimumOrderAmount yields 0
        /// in that case, and that is the value sent to the server.
        /// </summary>
        [ObservableProperty] private long _minimumOrderAmountValue;

        [ObservableProperty] private long? _lowestMenuPrice;
        [ObservableProperty] private MenuPriceStats? _priceStats;

        [ObservableProperty] private DiscountSupportPreview? _supportPreview;
        [ObservableProperty] private StoreDiscountPerformance? _performance;
        [ObservableProperty] private BrandPromotionParticipation? _brandPromotion;
        [ObservableProperty] private StoreOperationInfo? _operationInfo;

        [ObservableProperty] private string? _statusMessage;
        [ObservableProperty] private bool _statusIsError;

        /// <summary>
        /// Builds the real store and menu services, each on its own ApiClient for the account.
        /// </summary>
        public StoreDiscountViewModel(NavigationService navigation, AccountInfo accountInfo,
            IOrderEventService? eventService = null, AppSettingsService? appSettings = null,
            PrinterService? printerService = null)
            : this(navigation, accountInfo,
                   new StoreApiService(new ApiClient(accountInfo)),
                   new MenuApiService(new ApiClient(accountInfo)),
                   eventService, appSettings, printerService)
        {
        }

        public StoreDiscountViewModel(NavigationService navigation, AccountInfo accountInfo,
            IStoreApiService api, IMenuApiService? menuApi = null,
            IOrderEventService? eventService = null, AppSettingsService? appSettings = null,
            PrinterService? printerService = null)
        {
            _navigation = navigation;
            _accountInfo = accountInfo;
            _api = api;
            _menuApi = menuApi;
            _eventService = eventService;
            _appSettings = appSettings;
            _printerService = printerService;

            // No await here: the task is kept in InitializeTask, and its own catch and finally
            // handle failures.
            InitializeTask = InitializeAsync();
        }

        /// <summary>홈으로 돌아갈 때 넘겨주는 업데이트 상태(홈의 업데이트 배너).</summary>
        public Update.AppUpdateViewModel? AppUpdate { get; init; }

        public StoreDiscountViewModel() : this(
            new NavigationService(), new AccountInfo(), null, null, null)
        {
        }

        /// <summary>
        /// Starts every request before awaiting any of them, so they run concurrently. Only the
        /// discount fetch can fail the load; the others go through Quiet or LoadMenusAsync, which
        /// return null on error.
        /// </summary>
        private async Task InitializeAsync()
        {
            IsLoading = true;
            LoadFailed = false;
            try
            {
                var discountTask = _api.GetStoreDiscountAsync();
                var performanceTask = Quiet(_api.GetStoreDiscountPerformanceAsync, "performance");
                var brandTask = Quiet(_api.GetBrandPromotionParticipationAsync, "brand-promotion");
                var operationTask = Quiet(_api.GetOperationInfoAsync, "operation-info");
                var menusTask = LoadMenusAsync();

                var discount = await discountTask;
                var (lowest, stats) = await menusTask;
                // Returning here still runs the finally block, so loading flags are cleared. A
                // preview scheduled from there stops at its own _hasLeft check.
                if (_hasLeft) return;

                // Price data is assigned before ApplyExisting because the defaults for a store
                // with no discount come from PriceStats.
                LowestMenuPrice = lowest;
                PriceStats = stats;
                ApplyExisting(discount);

                Performance = await performanceTask;
                BrandPromotion = await brandTask;
                OperationInfo = await operationTask;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("StoreDiscount", $"즉시할인 조회 실패: {ex.Message}");
                LoadFailed = true;
                // A failed load leaves the form hidden (ShowForm is false) and blocks submit until
                // RetryLoad succeeds.
                ShowStatus("즉시할인을 불러오지 못했어요. 잠시 후 다시 시도해 주세요.", true);
            }
            finally
            {
                IsLoading = false;
                _initializing = false;
                // Values set while loading raised their own notifications, but the preview was
                // suppressed. These two calls bring the derived state and the preview up to date
                // in one place.
                RaiseDerived();
                SchedulePreview();
            }
        }

        /// <summary>
        /// Turns a failed optional fetch into a logged null, so one missing section does not fail
        /// the whole screen.
        /// </summary>
        private static async Task<T?> Quiet<T>(Func<Task<T>> fetch, string what) where T : class
        {
            try { return await fetch(); }
            catch (Exception ex)
            {
                AppLogger.Warn("StoreDiscount", $"{what} 조회 실패(무시): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Finds the lowest positive menu price and skips zero and negative prices; for example,
        /// prices 0, 4,500 and 3,000 give 3,000. Stats are still computed from all menus. Without a
        /// menu service or on error, both results are null.
        /// </summary>
        private async Task<(long? lowest, MenuPriceStats? stats)> LoadMenusAsync()
        {
            if (_menuApi == null) return (null, null);
            try
            {
                var menus = await _menuApi.GetAllMenusAsync();
                long? lowest = null;
                foreach (var menu in menus)
                {
                    if (menu.Price <= 0) continue;
                    if (lowest == null || menu.Price < lowest) lowest = menu.Price;
                }
                return (lowest, DiscountAttractiveness.MenuPriceStats(menus));
            }
            catch (Exception ex)
            {
                AppLogger.Warn("StoreDiscount", $"메뉴 조회 실패(무시): {ex.Message}");
                return (null, null);
            }
        }

        /// <summary>
        /// Raises _initializing while setting fields, so the IsAmount change handler does not
        /// overwrite the loaded values with defaults. The flag is cleared in finally even if a
        /// setter throws.
        /// </summary>
        private void ApplyExisting(StoreDiscount? discount)
        {
            ExistingDiscount = discount;
            _initializing = true;
            try
            {
                if (discount != null)
                {
                    SetFormFromDiscount(discount);
                }
                else
                {
                    // With no saved discount, the form starts switched off but is prefilled with
                    // amount-mode defaults, ready for the user to turn it on.
                    IsDiscountEnabled = false;
                    IsAmount = true;
                    ApplyDefaultsFor(isAmount: true);
                }
            }
            finally
            {
                _initializing = false;
            }
        }

        private void SetFormFromDiscount(StoreDiscount discount)
        {
            IsDiscountEnabled = true;
            IsAmount = discount.Method == DiscountMethod.Amount;
            // Saved rates are fractions; for example, 0.15 becomes 15 in the form. Amounts are
            // rounded to whole won.
            DiscountValue = IsAmount ? (long)Math.Round(discount.Value) : (long)Math.Round(discount.Value * 100);
            // A null minimum becomes 0, which also switches the minimum-order toggle off.
            var min = discount.MinimumOrderAmount ?? 0;
            IsMinimumOrderApplied = min > 0;
            MinimumOrderAmountValue = min;
        }

        public AttractiveDiscountDefaults? AttractiveDefaults => DiscountAttractiveness.Defaults(PriceStats);

        /// <summary>
        /// Amount mode uses the suggested amount or 3,000; rate mode always uses 10. The minimum
        /// order is switched on only when suggested defaults exist.
        /// </summary>
        private void ApplyDefaultsFor(bool isAmount)
        {
            var d = AttractiveDefaults;
            DiscountValue = isAmount ? (d?.Amount ?? DefaultAmount) : DefaultRatePercent;
            IsMinimumOrderApplied = d != null;
            MinimumOrderAmountValue = d?.MinimumOrderAmount ?? 0;
        }

        partial void OnIsLoadingChanged(bool value) => RaiseDerived();

        partial void OnLoadFailedChanged(bool value) => RaiseDerived();

        partial void OnIsSubmittingChanged(bool value) => RaiseDerived();

        partial void OnIsDiscountEnabledChanged(bool value)
        {
            RaiseDerived();
            SchedulePreview();
        }

        /// <summary>
        /// Because won and percent values cannot carry over, a user's mode switch resets the value
        /// and minimum order to that mode's defaults. This is skipped during programmatic fills.
        /// </summary>
        partial void OnIsAmountChanged(bool value)
        {
            if (_initializing) return;
            ApplyDefaultsFor(value);
            RaiseDerived();
            SchedulePreview();
        }

        /// <summary>
        /// Stepper availability depends on the value, so both commands re-query their CanExecute
        /// here.
        /// </summary>
        partial void OnDiscountValueChanged(long value)
        {
            IncreaseDiscountValueCommand.NotifyCanExecuteChanged();
            DecreaseDiscountValueCommand.NotifyCanExecuteChanged();
            RaiseDerived();
            SchedulePreview();
        }

        partial void OnIsMinimumOrderAppliedChanged(bool value)
        {
            RaiseDerived();
            SchedulePreview();
        }

        partial void OnMinimumOrderAmountValueChanged(long value)
        {
            IncreaseMinimumOrderCommand.NotifyCanExecuteChanged();
            DecreaseMinimumOrderCommand.NotifyCanExecuteChanged();
            RaiseDerived();
            SchedulePreview();
        }

        /// <summary>
        /// The effective minimum-order ceiling depends on this price, so the increase button may
        /// become available or unavailable.
        /// </summary>
        partial void OnLowestMenuPriceChanged(long? value)
        {
            IncreaseMinimumOrderCommand.NotifyCanExecuteChanged();
            RaiseDerived();
        }

        partial void OnPriceStatsChanged(MenuPriceStats? value) => RaiseDerived();

        partial void OnSupportPreviewChanged(DiscountSupportPreview? value) => RaiseDerived();

        partial void OnPerformanceChanged(StoreDiscountPerformance? value) => RaiseDerived();

        partial void OnBrandPromotionChanged(BrandPromotionParticipation? value) => RaiseDerived();

        partial void OnOperationInfoChanged(StoreOperationInfo? value) => RaiseDerived();

        /// <summary>
        /// Runs the full load again. InitializeAsync resets IsLoading and LoadFailed itself.
        /// </summary>
        [RelayCommand]
        private Task RetryLoadAsync() => InitializeAsync();

        /// <summary>
        /// Does nothing if the minimum order is already on. Otherwise it starts from the cheapest
        /// menu price, or 5,000 when that is unknown.
        /// </summary>
        [RelayCommand]
        private void ApplyMinimumOrder()
        {
            if (IsMinimumOrderApplied) return;
            MinimumOrderAmountValue = LowestMenuPrice ?? FallbackMinimumOrderAmount;
            IsMinimumOrderApplied = true;
        }

        [RelayCommand]
        private void ClearMinimumOrder()
        {
            IsMinimumOrderApplied = false;
            MinimumOrderAmountValue = 0;
        }

        [RelayCommand(CanExecute = nameof(CanIncreaseMinimumOrder))]
        private void IncreaseMinimumOrder()
        {
            // Snaps up to the next 1,000, capped at the effective ceiling.
            MinimumOrderAmountValue = StepUp(MinimumOrderAmountValue, MinimumOrderStep, MinimumOrderEffectiveMax);
        }

        /// <summary>
        /// Compares against the effective ceiling, which can exceed 30,000 when the cheapest menu
        /// costs more.
        /// </summary>
        private bool CanIncreaseMinimumOrder() => MinimumOrderAmountValue < MinimumOrderEffectiveMax;

        [RelayCommand(CanExecute = nameof(CanDecreaseMinimumOrder))]
        private void DecreaseMinimumOrder()
        {
            MinimumOrderAmountValue = StepDown(MinimumOrderAmountValue, MinimumOrderStep, MinimumOrderStep,
                MinimumOrderEffectiveMax);
        }

        /// <summary>
        /// The stepper stops at one step (1,000); it never decreases to zero.
        /// </summary>
        private bool CanDecreaseMinimumOrder() => MinimumOrderAmountValue > MinimumOrderStep;

        /// <summary>
        /// Rounds down to a multiple of step, then adds one step. For example, with step 1,000,
        /// 2,500 becomes 3,000 and 3,000 becomes 4,000, with the result capped at max.
        /// </summary>
        private static long StepUp(long value, long step, long max)
        {
            long next = (value / step + 1) * step;
            return Math.Min(max, next);
        }

        /// <summary>
        /// An exact multiple drops one full step; any other value drops to the multiple below it.
        /// For example, 3,000 becomes 2,000 and 2,500 becomes 2,000. The result is then clamped
        /// into [min, max].
        /// </summary>
        private static long StepDown(long value, long step, long min, long max)
        {
            long prev = value % step == 0 ? value - step : (value / step) * step;
            return Math.Max(min, Math.Min(max, prev));
        }

        [RelayCommand]
        private void EnableDiscount() => IsDiscountEnabled = true;

        [RelayCommand]
        private void DisableDiscount() => IsDiscountEnabled = false;

        [RelayCommand]
        private void ChooseAmount() => IsAmount = true;

        [RelayCommand]
        private void ChooseRate() => IsAmount = false;

        /// <summary>
        /// Sets the value directly, with no step snapping or clamping. IsValueWithinRange and
        /// SubmitAsync catch values out of range.
        /// </summary>
        public void SelectDiscountValue(long value) => DiscountValue = value;

        /// <summary>
        /// Step and ceiling follow the current mode: 1,000 and 15,000 won, or 5 and 50 percent.
        /// </summary>
        private long DiscountStep => IsAmount ? AmountStep : RateStep;
        private long DiscountMax => IsAmount ? AmountMax : RateMax;

        [RelayCommand(CanExecute = nameof(CanIncreaseDiscountValue))]
        private void IncreaseDiscountValue() => DiscountValue = StepUp(DiscountValue, DiscountStep, DiscountMax);

        private bool CanIncreaseDiscountValue() => DiscountValue < DiscountMax;

        [RelayCommand(CanExecute = nameof(CanDecreaseDiscountValue))]
        private void DecreaseDiscountValue() => DiscountValue =
            StepDown(DiscountValue, DiscountStep, DiscountStep, DiscountMax);

        /// <summary>
        /// Like the minimum-order stepper, this stops at one step, not at zero.
        /// </summary>
        private bool CanDecreaseDiscountValue() => DiscountValue > DiscountStep;

        public long NumericValue => DiscountValue;
        public string DiscountValueDisplay => DiscountValue > 0
            ? (IsAmount ? $"{DiscountValue:N0}원 할인" : $"{DiscountValue}% 할인")
            : "";

        public long MinimumOrderAmount => IsMinimumOrderApplied ? MinimumOrderAmountValue : 0;
        public string MinimumOrderAmountDisplay => MinimumOrderAmountValue > 0
            ? $"{MinimumOrderAmountValue:N0}원" : "";

        /// <summary>
        /// Applies the ceiling that matches the current mode. Zero or negative values fail
        /// IsValueWithinRange instead.
        /// </summary>
        public bool IsValueExceeded => IsAmount ? NumericValue > AmountMax : NumericValue > RateMax;
        public bool IsValueWithinRange => NumericValue > 0 && !IsValueExceeded;

        public string DiscountFieldLabel => IsAmount ? "할인 금액" : "할인율";

        public bool ShowMinimumOrderHelper => LowestMenuPrice != null;
        public string MinimumOrderHelperText =>
            LowestMenuPrice is long lowest ? $"가장 저렴한 메뉴는 {lowest:N0}원 이에요" : "";

        /// <summary>
        /// A store with no saved discount is always editable; otherwise the saved discount decides.
        /// </summary>
        public bool IsEditable => ExistingDiscount?.IsEditable ?? true;

        /// <summary>
        /// Turning the discount off can be submitted whatever the value; turning it on needs a
        /// positive value.
        /// </summary>
        public bool CanSubmit => IsEditable && !IsLoading && !LoadFailed && !IsSubmitting
            && (!IsDiscountEnabled || NumericValue > 0);

        public bool ShowForm => !IsLoading && !LoadFailed;

        public bool ShowCustomerPreview => ShowForm;

        public string PreviewDiscountTitle =>
            NumericValue > 0
                ? (IsAmount ? $"{NumericValue:N0}원 할인" : $"{NumericValue}% 할인")
                : (IsAmount ? "-원 할인" : "-% 할인");

        public string PreviewCondition =>
            MinimumOrderAmount > 0 ? $"{MinimumOrderAmount:N0}원 이상" : "조건 없음";

        /// <summary>
        /// The support row appears only when the discount is on and the preview reports a positive
        /// platform support value.
        /// </summary>
        public bool ShowSupportRow => IsDiscountEnabled
            && SupportPreview is { PlatformSupportValue: > 0 };

        public string SupportRowTitle => SupportPreview is { } s
            ? (!s.IsRate
                ? $"{DiscountCopy.Won(s.PlatformSupportValue)} 선착순 할인"
                : $"{DiscountCopy.Percent(s.PlatformSupportValue)} 선착순 할인")
            : "";

        public bool ShowSupportRemainBadge => ShowSupportRow && SupportPreview!.RemainingSupportCount > 0;
        public string SupportRemainBadge => SupportPreview is { } s2
            ? $"{s2.RemainingSupportCount}명 남음" : "";

        /// <summary>
        /// Counts the owner discount and the platform support row, giving a result from 0 to 2.
        /// </summary>
        public int AutoAppliedCount =>
            (IsDiscountEnabled ? 1 : 0) + (ShowSupportRow ? 1 : 0);
        public bool ShowAutoAppliedCount => AutoAppliedCount > 0;
        public string AutoAppliedText => $"{AutoAppliedCount}개 자동적용";

        public const string AttractivenessHelpText = "할인율과 할인 대상의 메뉴의 수를 보고 판단해요.";

        /// <summary>
        /// Returns null unless the discount is on, the value is in range and price stats were
        /// loaded. The minimum order passed is 0 when it is switched off.
        /// </summary>
        public DiscountAttractivenessResult? Attractiveness =>
            !IsDiscountEnabled || !IsValueWithinRange || PriceStats == null
                ? null
                : DiscountAttractiveness.Diagnose(
                    IsAmount ? DiscountMethod.Amount : DiscountMethod.Rate,
                    NumericValue,
                    MinimumOrderAmount,
                    PriceStats);

        public bool ShowAttractiveness => Attractiveness != null;
        public DiscountAttractivenessGrade? AttractivenessGrade => Attractiveness?.Grade;
        public bool IsAttractivenessHigh => AttractivenessGrade == DiscountAttractivenessGrade.High;
        public bool IsAttractivenessMedium => AttractivenessGrade == DiscountAttractivenessGrade.Medium;
        public bool IsAttractivenessLow => AttractivenessGrade == DiscountAttractivenessGrade.Low;
        public string AttractivenessMessage => Attractiveness?.Message ?? "";
        public FontWeight AttractivenessMessageWeight =>
            IsAttractivenessHigh ? FontWeight.Normal : FontWeight.Medium;

        public bool ShowSupportBox => IsDiscountEnabled
            && SupportPreview is { RemainingSupportCount: > 0 };

        public string OwnerDiscountText =>
            SupportPreview is { } s ? FormatSupportValue(s.OwnerDiscountValue) : "";
        public string PlatformSupportText =>
            SupportPreview is { } s ? FormatSupportValue(s.PlatformSupportValue) : "";
        public string TotalCustomerDiscountText =>
            SupportPreview is { } s ? FormatSupportValue(s.TotalCustomerDiscountValue) : "";
        public string BoostBadgeText => SupportPreview is { } s
            ? $"부스팅 {s.RemainingSupportCount}장" : "";

        public bool ShowApproxPrefix => SupportPreview?.IsRate ?? false;
        /// <summary>
        /// Help is shown for rate previews, capped amounts, or platform support of 5,000 or more.
        /// </summary>
        public bool ShowSupportHelp => SupportPreview is { } s
            && (s.IsRate || s.MaxAmountCapped || s.PlatformSupportValue >= 5000);

        /// <summary>
        /// Picks won or percent wording from the preview's IsRate flag. With no preview, won is
        /// used.
        /// </summary>
        private string FormatSupportValue(double value) =>
            !(SupportPreview?.IsRate ?? false)
                ? DiscountCopy.Won(value)
                : DiscountCopy.Percent(value);

        public bool IsBrandStore => OperationInfo?.IsBrandMenuBoard ?? false;

        private bool HasPromoGain => DiscountCopy.HasBrandPromotionGain(Performance?.BrandPromotion);

        /// <summary>
        /// Recommends the brand promotion only to brand stores that have no discount turned on and
        /// show a promotion gain.
        /// </summary>
        public bool ShowBrandRecommendation => ShowForm && IsBrandStore && !IsDiscountEnabled
            && HasPromoGain;

        public bool ShowGeneralBanner => ShowForm && !IsDiscountEnabled;

        public string GeneralBannerLabel => DiscountCopy.GeneralBannerLabel;
        public string GeneralBannerLine1 => DiscountCopy.GeneralBannerLine1;
        public string GeneralBannerLine2 => DiscountCopy.GeneralBannerLine2;

        private DiscountCopy.BrandPromotionCardCopy? PromoCopy =>
            HasPromoGain ? DiscountCopy.BuildBrandPromotionCopy(Performance!.BrandPromotion!) : null;

        public string PromoCardTitle => PromoCopy?.Title ?? "";
        public string PromoDuringLabel => PromoCopy?.DuringLabel ?? "";
        public string PromoDuringValue => PromoCopy?.DuringValue ?? "";
        public string PromoAfterLabel => PromoCopy?.AfterLabel ?? "";
        public string PromoAfterValue => PromoCopy?.AfterValue ?? "";
        public string PromoDiscountLabel => PromoCopy?.DiscountLabel ?? "";
        public string PromoConditionLabel => PromoCopy?.ConditionLabel ?? "";
        public string PromoCtaLabel => PromoCopy?.CtaLabel ?? "";

        public const int PromoBarMaxWidth = 86;

        /// <summary>
        /// The during-promotion bar is measured against its own revenue, and the after-promotion
        /// bar against the during revenue, so the two bars share one scale.
        /// </summary>
        public double PromoDuringBarWidth =>
            Performance?.BrandPromotion is { } p
                ? DiscountCopy.BarWidthFor(p.DuringRevenue, p.DuringRevenue, PromoBarMaxWidth)
                : DiscountCopy.BarMinWidth;

        public double PromoAfterBarWidth =>
            Performance?.BrandPromotion is { } p
                ? DiscountCopy.BarWidthFor(p.AfterRevenue, p.DuringRevenue, PromoBarMaxWidth)
                : DiscountCopy.BarMinWidth;

        /// <summary>
        /// Saves the promotion's own method, server-form value and minimum directly. It then
        /// refills the form from the saved result under _initializing, so the mode change does not
        /// reset to defaults. Because the handlers' refresh and preview were suppressed, both are
        /// triggered explicitly afterward.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanApplyBrandPromotionCondition))]
        private async Task ApplyBrandPromotionConditionAsync()
        {
            var p = Performance?.BrandPromotion;
            // Rechecks the condition, because state may have changed between the button being
            // enabled and being pressed.
            if (p == null || !CanApplyBrandPromotionCondition()) return;
            long min = p.MinimumOrderAmount ?? 0;

            var saved = await SaveAsync(p.Method, p.Value, min);
            // SaveAsync has already shown the error status when it returns null.
            if (saved == null) return;

            _initializing = true;
            try { SetFormFromDiscount(saved); }
            finally { _initializing = false; }
            RaiseDerived();
            SchedulePreview();
            await MarkDiscountRewardRegisteredAsync();
        }

        private bool CanApplyBrandPromotionCondition()
        {
            var p = Performance?.BrandPromotion;
            return p != null && ShowBrandRecommendation && IsEditable && !IsSubmitting
                && IsBrandPromotionFormApplicable(p)
                && IsBrandPromotionMinimumOrderApplicable(p.MinimumOrderAmount ?? 0);
        }

        /// <summary>
        /// 0 means no minimum and is always accepted. Any other value must be a multiple of 1,000
        /// within [1,000, effective ceiling]; for example, 12,000 passes and 12,500 fails.
        /// </summary>
        public bool IsBrandPromotionMinimumOrderApplicable(long minimumOrderAmount)
        {
            if (minimumOrderAmount == 0) return true;
            return minimumOrderAmount >= MinimumOrderStep
                && minimumOrderAmount <= MinimumOrderEffectiveMax
                && minimumOrderAmount % MinimumOrderStep == 0;
        }

        /// <summary>
        /// Converts to form units: a 0.1 rate becomes 10, and a 2,000.4 amount becomes 2,000.
        /// </summary>
        public static long BrandPromotionFormValue(BrandPromotionPerformance p) =>
            p.Method == DiscountMethod.Amount
                ? (long)Math.Round(p.Value)
                : (long)Math.Round(p.Value * 100);

        /// <summary>
        /// The promotion must fit the form's own stepper grid. For example, a 0.12 rate (12) fails
        /// because it is not a multiple of 5, and a 20,000 amount fails the 15,000 ceiling.
        /// </summary>
        public static bool IsBrandPromotionFormApplicable(BrandPromotionPerformance p)
        {
            long value = BrandPromotionFormValue(p);
            long step = p.Method == DiscountMethod.Amount ? AmountStep : RateStep;
            long max = p.Method == DiscountMethod.Amount ? AmountMax : RateMax;
            return value >= step && value <= max && value % step == 0;
        }

        /// <summary>
        /// Shown while a brand promotion is active, or when the saved discount is locked against
        /// editing.
        /// </summary>
        public bool ShowBrandPromotionCallout => IsBrandPromotionActive || !IsEditable;

        private bool IsBrandPromotionActive => BrandPromotion?.IsBrandPromotionActive ?? false;

        public string BrandPromotionTitle => IsBrandPromotionActive
            ? DiscountCopy.BrandPromotionTitle(BrandPromotion) : "";

        public string BrandPromotionText => IsBrandPromotionActive
            ? DiscountCopy.BrandPromotionText(BrandPromotion)
            : (!IsEditable ? DiscountCopy.BrandPromotionOngoingText : "");

        /// <summary>
        /// Every computed property bound by the view must be listed here, or it will not refresh
        /// when its inputs change.
        /// </summary>
        private static readonly string[] DerivedNames =
        [
            nameof(NumericValue),
            nameof(MinimumOrderAmount),
            nameof(IsValueExceeded),
            nameof(IsValueWithinRange),
            nameof(DiscountFieldLabel),
            nameof(DiscountValueDisplay),
            nameof(MinimumOrderAmountDisplay),
            nameof(ShowMinimumOrderHelper),
            nameof(MinimumOrderHelperText),
            nameof(IsEditable),
            nameof(CanSubmit),
            nameof(ShowForm),
            nameof(ShowCustomerPreview),
            nameof(PreviewDiscountTitle),
            nameof(PreviewCondition),
            nameof(ShowSupportRow),
            nameof(SupportRowTitle),
            nameof(ShowSupportRemainBadge),
            nameof(SupportRemainBadge),
            nameof(AutoAppliedCount),
            nameof(ShowAutoAppliedCount),
            nameof(AutoAppliedText),
            nameof(Attractiveness),
            nameof(ShowAttractiveness),
            nameof(AttractivenessGrade),
            nameof(IsAttractivenessHigh),
            nameof(IsAttractivenessMedium),
            nameof(IsAttractivenessLow),
            nameof(AttractivenessMessage),
            nameof(AttractivenessMessageWeight),
            nameof(ShowSupportBox),
            nameof(OwnerDiscountText),
            nameof(PlatformSupportText),
            nameof(TotalCustomerDiscountText),
            nameof(BoostBadgeText),
            nameof(ShowApproxPrefix),
            nameof(ShowSupportHelp),
            nameof(IsBrandStore),
            nameof(ShowBrandRecommendation),
            nameof(ShowGeneralBanner),
            nameof(PromoCardTitle),
            nameof(PromoDuringLabel),
            nameof(PromoDuringValue),
            nameof(PromoAfterLabel),
            nameof(PromoAfterValue),
            nameof(PromoDiscountLabel),
            nameof(PromoConditionLabel),
            nameof(PromoCtaLabel),
            nameof(PromoDuringBarWidth),
            nameof(PromoAfterBarWidth),
            nameof(ShowBrandPromotionCallout),
            nameof(BrandPromotionTitle),
            nameof(BrandPromotionText)
        ];

        /// <summary>
        /// Also re-queries the brand-promotion command, since its condition depends on many of
        /// these same inputs.
        /// </summary>
        private void RaiseDerived()
        {
            foreach (var name in DerivedNames) OnPropertyChanged(name);
            ApplyBrandPromotionConditionCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// The sequence number is bumped even when the preview is cleared, so an in-flight run
        /// cannot later overwrite the cleared value.
        /// </summary>
        private void SchedulePreview()
        {
            if (_initializing) return;

            int mySeq = ++_previewSeq;

            if (!IsDiscountEnabled || !IsValueWithinRange || LoadFailed)
            {
                SupportPreview = null;
                return;
            }

            PreviewTask = RunPreviewAsync(mySeq);
        }

        /// <summary>
        /// Waits out the debounce, then checks the sequence before and after the request, so only
        /// the latest edit's result is kept. Rates are sent as fractions; for example, 10 is sent
        /// as 0.1.
        /// </summary>
        private async Task RunPreviewAsync(int seq)
        {
            try
            {
                if (PreviewDebounceMs > 0) await Task.Delay(PreviewDebounceMs);
                if (seq != _previewSeq || _hasLeft) return;

                var method = IsAmount ? DiscountMethod.Amount : DiscountMethod.Rate;
                double serverValue = IsAmount ? NumericValue : NumericValue / 100d;
                var preview = await _api.GetDiscountSupportPreviewAsync(method, serverValue, MinimumOrderAmount);
                if (seq != _previewSeq || _hasLeft) return;
                SupportPreview = preview;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("StoreDiscount", $"support-preview 조회 실패(무시): {ex.Message}");
                // A failed request clears the preview only if no newer run has started since.
                if (seq == _previewSeq) SupportPreview = null;
            }
        }

        /// <summary>
        /// Rejects the submit while busy, loading, failed or locked. An enabled discount is
        /// validated and saved; a disabled one deletes any saved discount. Either success path then
        /// updates the reward registration.
        /// </summary>
        [RelayCommand]
        private async Task SubmitAsync()
        {
            if (IsSubmitting || IsLoading || LoadFailed) return;
            if (!IsEditable) return;

            if (IsDiscountEnabled)
            {
                var value = NumericValue;
                if (value <= 0)
                {
                    ShowStatus(IsAmount ? "할인 금액을 입력해 주세요." : "할인율을 입력해 주세요.", true);
                    return;
                }
                if (IsAmount && value > AmountMax)
                {
                    ShowStatus($"할인 금액은 최대 {AmountMax:N0}원까지 설정할 수 있어요.", true);
                    return;
                }
                if (!IsAmount && value > RateMax)
                {
                    ShowStatus($"할인율은 최대 {RateMax}%까지 설정할 수 있어요.", true);
                    return;
                }
                // A switched-on minimum order must carry a positive amount before saving.
                if (IsMinimumOrderApplied && MinimumOrderAmount <= 0)
                {
                    ShowStatus("최소 주문 금액을 설정해 주세요.", true);
                    return;
                }

                double serverValue = IsAmount ? value : value / 100d;
                var saved = await SaveAsync(IsAmount ? DiscountMethod.Amount : DiscountMethod.Rate,
                    serverValue, MinimumOrderAmount);
                // SaveAsync reports its own failure, so this returns without touching the reward
                // status.
                if (saved == null) return;
            }
            else
            {
                if (ExistingDiscount != null)
                {
                    IsSubmitting = true;
                    try
                    {
                        // ExistingDiscount is cleared only after the delete succeeds, so a failed
                        // delete leaves the saved discount in place.
                        await _api.DeleteStoreDiscountAsync(ExistingDiscount.Id);
                        ExistingDiscount = null;
                        RaiseDerived();
                        AppLogger.Info("StoreDiscount", "즉시할인 삭제(할인 설정 안함)");
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("StoreDiscount", $"즉시할인 삭제 실패: {ex.Message}");
                        ShowStatus("문제가 발생했어요. 잠시 후 다시 시도해 주세요.", true);
                        return;
                    }
                    finally
                    {
                        IsSubmitting = false;
                    }
                }
                ShowStatus("즉시할인 미제공으로 설정했어요.", false);
            }

            await MarkDiscountRewardRegisteredAsync();
        }

        /// <summary>
        /// A minimum of zero or less is sent as null. The method updates when a discount exists and
        /// creates one otherwise. The saved result replaces ExistingDiscount, and any failure
        /// becomes an error status and a null return.
        /// </summary>
        private async Task<StoreDiscount?> SaveAsync(DiscountMethod method, double serverValue,
            long minimumOrderAmount)
        {
            var request = new StoreDiscountRequest
            {
                Method = method,
                Value = serverValue,
                MinimumOrderAmount = minimumOrderAmount <= 0 ? (long?)null : minimumOrderAmount
            };

            IsSubmitting = true;
            try
            {
                StoreDiscount saved = ExistingDiscount != null
                    ? await _api.UpdateStoreDiscountAsync(ExistingDiscount.Id, request)
                    : await _api.CreateStoreDiscountAsync(request);
                ExistingDiscount = saved;
                RaiseDerived();
                AppLogger.Info("StoreDiscount", $"즉시할인 저장: {request.Method} {request.Value} min={request.MinimumOrderAmount}");
                ShowStatus("즉시할인을 설정했어요.", false);
                return saved;
            }
            catch (Exception ex)
            {
                AppLogger.Error("StoreDiscount", $"즉시할인 저장 실패: {ex.Message}");
                ShowStatus("문제가 발생했어요. 잠시 후 다시 시도해 주세요.", true);
                return null;
            }
            finally
            {
                IsSubmitting = false;
            }
        }

        /// <summary>
        /// Flips the status only from NOT_REGISTERED to REGISTERED. Errors are logged and ignored,
        /// so a saved discount still counts as done.
        /// </summary>
        private async Task MarkDiscountRewardRegisteredAsync()
        {
            try
            {
                var status = await _api.GetDiscountRewardRegistrationStatusAsync();
                if (status == "NOT_REGISTERED")
                    await _api.UpdateDiscountRewardRegistrationStatusAsync("REGISTERED");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("StoreDiscount", $"할인 설정 단계 갱신 실패(무시): {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the message after three seconds on the UI thread, but only if no newer message
        /// has appeared. For example, with two calls one second apart, the first timer sees a
        /// changed sequence number and leaves the second message showing.
        /// </summary>
        public void ShowStatus(string message, bool isError)
        {
            StatusMessage = message;
            StatusIsError = isError;
            int mySeq = ++_toastSeq;
            Task.Delay(3000).ContinueWith(_ =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (_toastSeq == mySeq) StatusMessage = null;
                });
            });
        }

        /// <summary>
        /// Marks the screen as left before navigating, so pending loads and previews stop writing.
        /// The update state is passed back to the home screen.
        /// </summary>
        [RelayCommand]
        private void GoBack()
        {
            OnNavigationLeave();
            _navigation.NavigateTo(new HomeViewModel(_navigation, _accountInfo, _eventService, _appSettings, _printerService, AppUpdate));
        }

        /// <summary>
        /// Bumping the sequence invalidates any preview run that is still in flight.
        /// </summary>
        public void OnNavigationLeave()
        {
            _hasLeft = true;
            _previewSeq++;
        }
    }
}
