/*
 * Runs the main window from startup to logout. It loads settings, applies updates, and then either
 * restores a saved session or shows the login screen, while tracking the active store through
 * CurrentBaId. Interactive login, startup restore and 401-driven recovery all end in
 * OnLoginSuccess. That method fills the account dropdown, connects the shared OrderEventService,
 * and builds the per-account notifications, PiP count, polling fallback and auto-print handlers;
 * ShowLogin, SwitchAccountAsync and LogoutAsync tear those down again. Token changes are
 * serialized by one semaphore shared by the silent refresh timer, recovery and logout, and two
 * static flags control when session-loss and login telemetry is sent.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using welretec.Models;
using welretec.Services;
using welretec.Services.Api;
using welretec.Services.Auth;
using welretec.Services.WebSocket;
using welretec.Services.Notification;
using welretec.Services.Printer;
using welretec.Services.Polling;
using welretec.Services.Update;
using welretec.ViewModels.Common;
using welretec.ViewModels.Login;
using welretec.ViewModels.Update;
using TokenResponse = welretec.Services.Auth.TokenResponse;
using welretec.Services.Diagnostics;
using welretec.Services.Telemetry;

namespace welretec.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Ticks every 30 seconds, so the displayed minute can lag the wall clock by up to about 30
    /// seconds.
    /// </summary>
    private readonly DispatcherTimer _clockTimer;
    private readonly OidcAuthService _oidcAuth;
    private readonly BizPlatformAuthService _bizAuth;
    private readonly LocalStorageService _storage;
    /// <summary>
    /// One instance lives as long as this view model. It is disconnected and reconnected on store
    /// switches, recovery and logout, and is passed to HomeViewModel, NotificationService and the
    /// polling fallback.
    /// </summary>
    private readonly OrderEventService _eventService = new();
    private readonly AppSettingsService _appSettings = new();
    private readonly PrinterService _printerService;
    private readonly UpdateService _updateService = new();
    /// <summary>
    /// Rebuilt on every login success or store switch, and disposed by ShowLogin,
    /// SwitchAccountAsync and LogoutAsync. Its accept and reject handlers compare against this
    /// field to tell whether their instance has been replaced.
    /// </summary>
    private NotificationService? _notificationService;
    /// <summary>
    /// Non-null only when the current store has a positive CurrentBaId, a supported partnerType and
    /// the "pickup" service.
    /// </summary>
    private OrderPollingFallbackService? _orderPollingService;
    /// <summary>
    /// Set by OnLoginSuccess and cleared only by LogoutAsync. ShowLogin leaves it in place, so code
    /// checks IsLoggedIn together with this field to decide whether a session is active.
    /// </summary>
    private AccountInfo? _accountInfo;
    /// <summary>
    /// "세션 손실 telemetry 1회 전송" 게이트. 토큰 갱신 실패로 ShowLogin()이 연쇄 호출될 때
    /// 이벤트 1건만 보내 중복을 막는다. 로그인 성공 시 false로 내려 다음 손실 보고를 허용한다.
    /// </summary>
    private static bool _sessionLostReported;

    /// <summary>
    /// <c>LOGIN_OK</c> 보고 게이트. 프로세스의 첫 로그인 성공에서 true가 되며, 이후에는
    /// 세션 손실 뒤의 로그인 성공만 다시 보고한다.
    /// </summary>
    private static bool _loginOkReported;

    /// <summary>자발적 로그아웃 마커 키. 세션 파일 삭제가 실패해도 재시작 시 자동 복원을 막는다.</summary>
    private const string VoluntaryLogoutKey = "voluntary_logout";
    /// <summary>
    /// Created on the first login success and kept through later logins and recoveries until
    /// LogoutAsync stops it. A DispatcherTimer repeats, so the silent refresh recurs at the same
    /// interval.
    /// </summary>
    private Avalonia.Threading.DispatcherTimer? _tokenRefreshTimer;
    /// <summary>계정 복구 동시 진입 방지. 소켓·REST 401이 동시에 들어와도 갱신 2회 시도를 막는다.</summary>
    private int _accountRecovering;
    /// <summary>복구 시도 창 시작(10분 롤링) 및 창 내 시도 횟수.</summary>
    private int _recoveryAttempts;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first recovery in the process always opens a fresh
    /// window with zero attempts.
    /// </summary>
    private DateTime _recoveryWindowStart;
    /// <summary>지원하는 partnerType 값.</summary>
    private const string ObnelorPartnerType = "OBNELOR";

    /// <summary>지원 매장 판정. partnerType이 비어 있으면(로그인 미완료 등) 차단하지 않는다.</summary>
    public static bool IsPartnerTypeSupported(string? partnerType) =>
        string.IsNullOrEmpty(partnerType) || partnerType == ObnelorPartnerType;
    [ObservableProperty]
    private string _currentTime = FormatCurrentTime();

    [ObservableProperty]
    private string _currentAccountName = "";

    [ObservableProperty]
    private bool _isLoggedIn;

    /// <summary>
    /// Stays true through the update check and session restore, until ShowLogin or OnLoginSuccess
    /// clears it.
    /// </summary>
    [ObservableProperty]
    private bool _isInitializing = true;

    /// <summary>
    /// Updated from update-service events during startup, then set to the login-check message
    /// before the session restore begins.
    /// </summary>
    [ObservableProperty]
    private string _initializeStatus = "버전 확인 중…";

    [ObservableProperty]
    private bool _isAccountDropdownOpen;

    /// <summary>
    /// Reassigned after AccountItems is rebuilt, so it refers to an item instance that is actually
    /// in the current list.
    /// </summary>
    [ObservableProperty]
    private BizAccountDisplayItem? _selectedAccount;

    /// <summary>
    /// The Navigation handler in the constructor clears this on every page change.
    /// </summary>
    [ObservableProperty]
    private bool _isBrandOnlyLogo;

    /// <summary>
    /// Rebuilt from BusinessAccountList on each login success. A store switch only flips IsSelected
    /// on the existing items.
    /// </summary>
    public ObservableCollection<BizAccountDisplayItem> AccountItems { get; } = new();

    public AppUpdateViewModel AppUpdate { get; }
    public welretec.ViewModels.Pip.PipViewModel Pip { get; }
    /// <summary>
    /// Assigned by the view. The PiP and LoginViewModel callbacks call it, and they do nothing
    /// while it is null.
    /// </summary>
    public Action? ShowMainWindowAction { get; set; }

    /// <summary>HomeViewModel 등 다운스트림이 사이드바/오버레이 상태를 구독하기 위해 공유 NavigationService를 노출한다.</summary>
    public NavigationService Navigation { get; }

    /// <summary>
    /// 현재 로그인된 계정 정보. 자식 ViewModel(알림센터 등)이 동일 계정으로
    /// OrderApiService 등을 구성할 때 사용한다. 로그인 전에는 null.
    /// </summary>
    public AccountInfo? CurrentAccountInfo => _accountInfo;

    // 비동기 초기화와 소켓 해제/재연결이 섞이지 않게 한 번에 하나의 토큰 세션 변경만 허용한다.
    private readonly SemaphoreSlim _tokenRefreshGate = new(1, 1);

    /// <summary>
    /// Every service is created before InitializeAsync is started, because that method is not
    /// awaited and uses them right away.
    /// </summary>
    public MainWindowViewModel()
    {
        _oidcAuth = new OidcAuthService();
        _bizAuth = new BizPlatformAuthService();
        _storage = new LocalStorageService();
        _printerService = new PrinterService(_appSettings);
        // COM 포트 열거·정렬을 로그인/싱크 화면보다 먼저 예열한다.
        ComPortNames.WarmUp();
        // PiP starts hidden. InitializeAsync applies the saved ShowPip value once settings have
        // loaded.
        Pip = new welretec.ViewModels.Pip.PipViewModel(() => ShowMainWindowAction?.Invoke())
            { IsShown = false };
        AppUpdate = new AppUpdateViewModel(_updateService);

        // Shared with LoginViewModel and HomeViewModel so that every page change goes through one
        // service.
        Navigation = new NavigationService();
        Navigation.PropertyChanged += (_, e) =>
        {
            // 새 페이지로 이동하면 브랜드 로고 전용 모드(로그인 화면 연출)는 해제한다.
            if (e.PropertyName == nameof(NavigationService.CurrentPage))
            {
                IsBrandOnlyLogo = false;
            }
        };

        _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _clockTimer.Tick += (_, _) => CurrentTime = FormatCurrentTime();
        _clockTimer.Start();

        // REST(ApiClient) 401 통지 구독 — 처리는 계정 복구 경로로 위임한다.
        ApiClient.UnauthorizedDetected += OnRestUnauthorized;

        // Not awaited: the constructor returns while settings, the update check and the session
        // restore continue. IsInitializing keeps the startup status on screen until that path
        // reaches ShowLogin or OnLoginSuccess.
        _ = InitializeAsync();
    }

    /// <summary>
    /// Startup order is settings, update check and apply, periodic update checks, logout marker,
    /// then restore of the saved account. lossReason starts as "no_saved_session" and is replaced
    /// as the path learns more. step records the last stage reached, so an exception thrown later
    /// is reported against that stage.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            // The finally block sets PiP visibility from the settings object whether this load
            // succeeds or throws.
            await _appSettings.LoadAsync();
        }
        finally
        {
            // 설정 로드가 어떻게 끝나든 PiP 초기 표시값을 결정한다. 이후 변경만 구독.
            Pip.IsShown = _appSettings.ShowPip;
            _appSettings.ShowPipChanged += shown => Pip.IsShown = shown;
        }

        // Each handler posts to the UI thread before changing InitializeStatus, so the bound
        // property changes there whichever thread raises the event.
        _updateService.OnUpdateAvailable += v => Dispatcher.UIThread.Post(() =>
            InitializeStatus = $"새 버전 {v} 다운로드 중…");
        _updateService.OnDownloadProgress += p => Dispatcher.UIThread.Post(() =>
            InitializeStatus = $"새 버전 다운로드 중 ({p}%)");
        _updateService.OnUpdateReady += () => Dispatcher.UIThread.Post(() =>
            InitializeStatus = "업데이트 적용 중…");

        // 로그인 전 업데이트 확인·적용
        await _updateService.CheckAndApplyAsync(initial: true);

        // 주기 체크 시작 및 업데이트 레벨 판정
        _updateService.StartPeriodicChecks(UpdatePolicy.PeriodicCheckInterval(AppConfig.Environment));
        // Not awaited, so the update level is evaluated while the login check goes on.
        _ = _updateService.EvaluateLevelAsync();

        InitializeStatus = "로그인 확인 중…";
        // 세션 손실 경위 (텔레메트리용)
        SessionLossReason lossReason = new("startup", "no_saved_session", null);
        string step = "account_load";
        Exception? firstEx = null;
        // 마커 읽기 오류가 저장 세션 삭제로 이어지면 안 된다.
        var requireInteractiveLogin = false;
        try
        {
            // Comparing with true treats a missing or null marker as false. A read exception is
            // caught below and also leaves the flag false, so the saved session is still restored.
            requireInteractiveLogin = await _storage.LoadAsync<bool?>(VoluntaryLogoutKey) == true;
        }
        catch (Exception markerEx)
        {
            AppLogger.Warn("MainWindow",
                "로그아웃 마커 읽기 실패: " + markerEx.GetType().Name);
        }

        // When the marker is set, the saved account and token files are removed and the login
        // screen requires interactive login. ShowLogin's loss report then reads the same marker
        // and sends no AUTH_SESSION_LOST.
        if (requireInteractiveLogin)
        {
            _storage.Remove("account_info");
            _storage.Remove("oidc_tokens");
            AppLogger.Info("MainWindow", "자발적 로그아웃 마커 확인 — 저장 세션 복원 생략");
            ShowLogin(requireInteractiveLogin: true);
            return;
        }

        try
        {
            var saved = await _storage.LoadAsync<AccountInfo>("account_info");
            // A restore is attempted only for a saved account that has a non-empty
            // BusinessUserToken.
            if (saved != null && !string.IsNullOrEmpty(saved.BusinessUserToken))
            {
                var restored = await RestoreSessionAsync(saved);
                firstEx = restored.FirstError;
                step = "store_check";
                // The store check comes before any save or OnLoginSuccess, so no socket, timer or
                // notification starts for an account with no usable store.
                if (!await EnsureValidCurrentBaAsync(restored.Account))
                {
                    await ShowLoginNoStoreAsync(restored.Account, restored.FirstError);
                    return;
                }

                // Only the refresh path produces a new token and account object worth persisting.
                // On the plain path, EnsureValidCurrentBaAsync has already saved any store it
                // re-selected.
                if (restored.Refreshed)
                {
                    await SaveAccountInfoBestEffortAsync(restored.Account, "refresh 후 account_info");
                }

                step = "login_success";
                OnLoginSuccess(restored.Account);
                return;
            }

            // A saved account with an empty token gives "empty_saved_token". No readable account
            // while the file still exists gives "account_unreadable". If neither applies, the
            // initial "no_saved_session" stays.
            if (saved != null)
            {
                lossReason = new SessionLossReason("startup", "empty_saved_token", null);
            }
            else if (_storage.HasStoredData("account_info"))
            {
                // 파일은 있는데 읽지 못함 = 복호화 실패, 잠김 또는 손상.
                AppLogger.Warn("MainWindow",
                    "저장된 account_info 를 읽지 못함(복호화·잠김·손상) — 로그인 화면으로");
                lossReason = new SessionLossReason("startup", "account_unreadable", null);
            }
        }
        catch (SessionStepException stepEx)
        {
            // SessionStepException carries its own step name and the error from the first failed
            // account lookup. That takes precedence over the local step variable.
            AppLogger.Warn("MainWindow",
                $"세션 복원 실패({stepEx.Step}) — 로그인 화면으로: "
                + SessionLossReason.Describe(stepEx.InnerException!));
            lossReason = new SessionLossReason("startup", stepEx.Step, stepEx.InnerException, stepEx.FirstError);
        }
        catch (Exception ex)
        {
            // Other exceptions are tagged with the last value of step. For example, a throw inside
            // EnsureValidCurrentBaAsync reports "store_check", and a throw inside OnLoginSuccess
            // reports "login_success".
            AppLogger.Warn("MainWindow",
                $"세션 복원 후처리 실패({step}) — 로그인 화면으로: " + SessionLossReason.Describe(ex));
            lossReason = new SessionLossReason("startup", step, ex, firstEx);
        }

        // Every path that neither logged in nor returned early ends here with the collected loss
        // reason.
        ShowLogin(null, null, null, lossReason);
    }

    /// <summary>자동로그인했지만 매장이 없는 계정: 진단 정보를 남기고 매장 없음 안내와 함께 로그인 화면으로 간다.</summary>
    private async Task ShowLoginNoStoreAsync(AccountInfo account, Exception? firstError)
    {
        // Uses the in-memory ID token first and reads the stored tokens only if that is empty. A
        // read failure just leaves the identifier unknown.
        var idToken = _oidcAuth.Tokens?.IdToken;
        if (string.IsNullOrEmpty(idToken))
        {
            try
            {
                var savedTokens = await _storage.LoadAsync<TokenResponse>("oidc_tokens");
                idToken = savedTokens?.IdToken;
            }
            catch
            {
                // 토큰 파일을 읽지 못하면 사용자 식별자 없이 진행한다.
            }
        }

        // The identifier is used only for the log line, the diagnostics record and the login
        // screen message.
        var obnelorUserId = IdTokenClaims.TryGetObnelorUserId(idToken);
        AppLogger.Warn("Auth",
            $"자동로그인 매장 0건 — 로그인 화면으로 (obnelorUserId={obnelorUserId ?? "?"}, businessUserId={account.BusinessUserId}, "
            + $"accounts={account.BusinessAccountList.Count})");
        SessionDiagnostics.RecordLoginAttempt(new LoginAttemptInfo(
            obnelorUserId, account.BusinessUserId, account.BusinessAccountList.Count, "no_store"));
        // The NoStore failure is shown on the login screen. The loss reason keeps the first lookup
        // error from the restore attempt.
        ShowLogin(LoginFailurePresenter.NoStore(), obnelorUserId, account.BusinessUserId,
            new SessionLossReason("startup", "no_store", null, firstError));
    }

    /// <summary>
    /// 로그인 화면으로 전환한다. 세션 손실은 연쇄 호출 중 1회만, 자발적 로그아웃이 아닐 때 보고한다.
    /// </summary>
    private void ShowLogin(LoginFailure? failure = null, string? obnelorUserId = null, long? businessUserId = null,
        SessionLossReason? lossReason = null, bool requireInteractiveLogin = false)
    {
        // The flag is static. If several ShowLogin calls follow one token failure, only the first
        // one schedules a report, and OnLoginSuccess clears the flag.
        if (!_sessionLostReported)
        {
            _sessionLostReported = true;
            _ = ReportSessionLostUnlessVoluntaryAsync(lossReason);
        }

        // IsLoggedIn is cleared first, so REST 401s that arrive afterward are ignored by
        // OnRestUnauthorized.
        IsInitializing = false;
        IsLoggedIn = false;
        AccountItems.Clear();
        // A failed recovery also ends here, so the account's notifications, polling and auto-print
        // stop with the session. The next login success sets them up again.
        _notificationService?.Dispose();
        _notificationService = null;
        _orderPollingService?.Dispose();
        _orderPollingService = null;
        // Only the two print handlers are removed here. The Unauthorized and PiP handlers stay
        // attached. A socket 401 that arrives now reaches RecoverAccountContextAsync, which
        // returns because IsLoggedIn is false, and OnLoginSuccess removes each handler before
        // adding it, so a later login does not attach them twice.
        _eventService.PrintEvent -= OnPrintEvent;
        _eventService.OrderStatusChange -= OnOrderStatusChangeForPrint;

        // A new LoginViewModel is built on each call, and OnLoginSuccess is passed in so that an
        // interactive login ends in the same setup as a restore.
        var login = new LoginViewModel(_oidcAuth, _bizAuth, _storage, Navigation, OnLoginSuccess,
            () => ShowMainWindowAction?.Invoke(), requireInteractiveLogin);
        if (failure != null)
        {
            login.ApplyFailure(failure, obnelorUserId, businessUserId);
        }

        Navigation.NavigateTo(login);
    }

    /// <summary>
    /// The marker is read again at report time. A login screen opened right after a voluntary
    /// logout, or at a startup that finds the marker, therefore sends nothing.
    /// </summary>
    private async Task ReportSessionLostUnlessVoluntaryAsync(SessionLossReason? reason)
    {
        try
        {
            if (await _storage.LoadAsync<bool?>(VoluntaryLogoutKey) == true)
            {
                return;
            }
        }
        catch
        {
            // 마커를 읽지 못하면 세션 손실로 보고한다.
        }

        // Runs only when the marker is absent or unreadable. With a null reason, the event is sent
        // with a null detail.
        PosTelemetry.Report("AUTH_SESSION_LOST",
            reason?.ToTelemetryDetail(ProcessUptimeSeconds(), BootUptimeSeconds()));
    }

    /// <summary>
    /// TickCount64 is in milliseconds, and integer division truncates: 5999 ms gives 5 seconds.
    /// </summary>
    private static long ProcessUptimeSeconds() => (Environment.TickCount64 - Program.StartTick) / 1000;

    private static long BootUptimeSeconds() => Environment.TickCount64 / 1000;

    /// <summary>세션 복원 결과.</summary>
    private sealed record RestoredSession(AccountInfo Account, bool Refreshed, Exception? FirstError);

    /// <summary>
    /// 저장된 account_info로 세션 복원: 계정 목록 조회 → 실패 시 refresh → signin → 매장 조회.
    /// 부수 효과(WS/타이머/알림)는 시작하지 않는다.
    /// </summary>
    private async Task<RestoredSession> RestoreSessionAsync(AccountInfo saved)
    {
        Exception? firstEx;
        try
        {
            // The first attempt reuses the saved business token. On success, the passed object is
            // updated in place, which is the live _accountInfo when recovery calls this method.
            var accounts = await _bizAuth.GetBusinessAccountsAsync(saved.BusinessUserToken!);
            saved.BusinessAccountList = accounts;
            return new RestoredSession(saved, Refreshed: false, FirstError: null);
        }
        catch (Exception ex) // 계정 조회·매핑 실패 → 토큰 갱신 경로로 전환
        {
            // Any exception from the lookup, including a mapping error, switches to the refresh
            // path. The exception is kept as firstEx for telemetry.
            firstEx = ex;
        }

        AppLogger.Warn("Auth",
            "저장된 세션으로 계정 조회 실패 — 토큰 갱신 경로로 전환: " + SessionLossReason.Describe(firstEx));
        var tokens = await SessionStepException.Wrap("token_load", firstEx,
            () => _storage.LoadAsync<TokenResponse>("oidc_tokens"));
        // A null token object together with an existing file means the file could not be read.
        // Otherwise there is simply no refresh token.
        if (string.IsNullOrEmpty(tokens?.RefreshToken))
        {
            var reason = tokens == null && _storage.HasStoredData("oidc_tokens")
                ? "token_unreadable" // 파일은 있는데 읽지 못함
                : "no_refresh_token"; // 저장된 refresh token 없음
            throw new SessionStepException(reason, null, firstEx);
        }

        // Each Wrap call labels its stage, so a failure reports where the restore stopped and
        // keeps firstEx alongside it.
        var newTokens = await SessionStepException.Wrap("refresh", firstEx,
            () => _oidcAuth.RefreshTokenAsync(tokens.RefreshToken!));
        // The new tokens are persisted before signin, so the rotated refresh token is kept even if
        // signin fails.
        await SessionStepException.Wrap("storage", firstEx,
            () => _storage.SaveAsync("oidc_tokens", newTokens));

        var signIn = await SessionStepException.Wrap("signin", firstEx,
            () => _bizAuth.SignInAsync(newTokens.AccessToken!));
        if (string.IsNullOrEmpty(signIn.BusinessUserToken))
        {
            throw new SessionStepException("empty_business_token", null, firstEx);
        }

        var accountDetails = await SessionStepException.Wrap("biz_accounts_after_refresh", firstEx,
            () => _bizAuth.GetBusinessAccountsAsync(signIn.BusinessUserToken));

        // Only the token, user id, the previous CurrentBaId and the fresh account list are carried
        // over. The old CurrentBaId may be missing from the new list, which the caller's
        // EnsureValidCurrentBaAsync resolves.
        return new RestoredSession(new AccountInfo
        {
            BusinessUserToken = signIn.BusinessUserToken,
            BusinessUserId = signIn.BusinessUserId,
            CurrentBaId = saved.CurrentBaId,
            BusinessAccountList = accountDetails,
        }, Refreshed: true, FirstError: firstEx);
    }

    /// <summary>
    /// 저장·서버에서 가져온 매장 목록으로 CurrentBaId를 검증/보정한다.
    /// 저장된 계정이 목록에 없으면 선호 매장으로 재선택, 그것도 없으면 false(로그인 화면).
    /// 매장 없는 계정으로의 자동진입(WS/알림 시작) 방지.
    /// </summary>
    private async Task<bool> EnsureValidCurrentBaAsync(AccountInfo accountInfo)
    {
        // Requiring Id > 0 means a CurrentBaId of 0 or below never counts as valid, even if an
        // entry has that id.
        var valid = accountInfo.BusinessAccountList.FirstOrDefault(a =>
            a.Id > 0 && a.Id == accountInfo.CurrentBaId);
        if (valid != null)
        {
            return true;
        }

        var selected = BizAccountSelector.SelectPreferred(accountInfo.BusinessAccountList, 0);
        // A null result from the selector means the list has no usable store, and the caller sends
        // the user to login.
        if (selected == null)
        {
            AppLogger.Warn("Auth",
                $"유효한 매장(비즈니스 계정)이 없음 — CurrentBaId={accountInfo.CurrentBaId}, count={accountInfo.BusinessAccountList.Count}");
            return false;
        }

        AppLogger.Warn("Auth",
            $"CurrentBaId={accountInfo.CurrentBaId} 가 유효하지 않아 {selected.Id}({selected.Status})로 재선택");
        // The account object is changed in place, so the caller's later save or OnLoginSuccess
        // uses the re-selected id.
        accountInfo.CurrentBaId = selected.Id;
        await SaveAccountInfoBestEffortAsync(accountInfo, "재선택한 매장");
        return true;
    }

    /// <summary>파일 저장 실패가 복원된 세션 시작이나 매장 전환을 막지 않게 한다.</summary>
    private async Task SaveAccountInfoBestEffortAsync(AccountInfo account, string what)
    {
        try
        {
            // A failure is only logged, and the caller carries on with the in-memory account.
            await _storage.SaveAsync("account_info", account);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Auth",
                $"{what} 저장 실패 — 메모리 값으로 계속: {SessionLossReason.Describe(ex)}");
        }
    }

    /// <summary>
    /// 소켓 401 통지 — 계정 컨텍스트 복구를 UI 스레드에서 시작한다.
    /// </summary>
    private void OnSocketUnauthorized(object? sender, EventArgs e)
    {
        // 소켓 수신 스레드에서 호출되므로 UI 스레드로 전환
        Dispatcher.UIThread.Post(() => RecoverAccountContextAsync("socket"));
    }

    /// <summary><c>ApiClient.UnauthorizedDetected</c> 통지 — 로그인 상태일 때만 UI 스레드에서 계정 복구를 시작한다.
    /// 로그인 화면 상태에서는 복구할 세션이 없다.</summary>
    private void OnRestUnauthorized()
    {
        // On the login screen there is no session to recover, so REST 401s are dropped before
        // anything is posted.
        if (!IsLoggedIn)
        {
            return;
        }

        // Posts to the UI thread, where recovery reads and changes the bound state.
        Dispatcher.UIThread.Post(() => RecoverAccountContextAsync("rest"));
    }

    /// <summary>
    /// 토큰 선제 갱신 타이머(12h + 지터).
    /// 소켓이 끊겨 있으면 소켓 401 경로가 동작하지 않으므로 시간 기준 선제 재인증이 필요하다.
    /// </summary>
    private void StartTokenRefreshTimer()
    {
        // Guard so that repeated login successes and recoveries do not create more than one timer.
        if (_tokenRefreshTimer != null)
        {
            return;
        }

        // 여러 기기가 동시에 갱신하지 않도록 12h 주기에 0~3600s 지터를 더한다.
        var refreshInterval = TimeSpan.FromHours(12) + TimeSpan.FromSeconds(System.Random.Shared.Next(0, 3600));
        // Random.Next(0, 3600) returns 0 to 3599. For example, 1800 gives an interval of 12 h 30
        // min.
        _tokenRefreshTimer = new Avalonia.Threading.DispatcherTimer { Interval = refreshInterval };
        // The task is discarded, so SilentTokenRefreshAsync catches and logs all of its own
        // failures.
        _tokenRefreshTimer.Tick += (_, _) => _ = SilentTokenRefreshAsync();
        _tokenRefreshTimer.Start();
    }

    private void StopTokenRefreshTimer()
    {
        // Called only by LogoutAsync. After a failed recovery the timer keeps running, but each
        // tick returns early while IsLoggedIn is false.
        _tokenRefreshTimer?.Stop();
        _tokenRefreshTimer = null;
    }

    private async Task SilentTokenRefreshAsync()
    {
        // The check is made before waiting on the gate to skip the wait when logged out, and again
        // inside because LogoutAsync may have cleared the session while this call waited.
        if (_accountInfo == null || !IsLoggedIn)
        {
            return;
        }

        await _tokenRefreshGate.WaitAsync();
        try
        {
            if (_accountInfo == null || !IsLoggedIn)
            {
                return;
            }

            // Reads the refresh token from storage rather than memory, so it uses whatever the
            // last refresh or restore saved.
            var tokens = await _storage.LoadAsync<TokenResponse>("oidc_tokens");
            if (string.IsNullOrEmpty(tokens?.RefreshToken))
            {
                // 갱신 수단이 없으면 선제 갱신을 건너뛴다.
                AppLogger.Warn("Auth", "선제 갱신 생략 — refresh token 없음");
                return;
            }

            // New tokens are saved before signin, so a signin failure below still leaves the
            // rotated refresh token on disk.
            var newTokens = await _oidcAuth.RefreshTokenAsync(tokens.RefreshToken);
            await _storage.SaveAsync("oidc_tokens", newTokens);

            // 토큰만 교체한다. 계정 재구축(소켓/프린터/알림/polling)은 하지 않는다 — silent re-signin.
            var signIn = await _bizAuth.SignInAsync(newTokens.AccessToken!);
            // An empty business token leaves the current token and account file unchanged.
            if (string.IsNullOrEmpty(signIn.BusinessUserToken))
            {
                AppLogger.Warn("Auth", "선제 갱신 중단 — signin 응답에 BusinessUserToken 없음 (기존 토큰 유지)");
                return;
            }

            // The shared _accountInfo object is updated, so code that reads it later sees the new
            // token. Services already built from it are not rebuilt here.
            _accountInfo.BusinessUserToken = signIn.BusinessUserToken;
            _accountInfo.BusinessUserId = signIn.BusinessUserId;
            await _storage.SaveAsync("account_info", _accountInfo);
            AppLogger.Info("Auth", "토큰 선제 갱신 완료 (silent re-signin)");
        }
        catch (Exception ex)
        {
            // 실패해도 다음 주기에 재시도, 만료 시점은 소켓·REST 401 경로가 보조한다.
            AppLogger.Warn("Auth", "토큰 선제 갱신 실패(다음 주기 재시도): " + ex.Message);
        }
        finally
        {
            // Released in finally so that recovery and logout, which wait on the same gate, are
            // never blocked by a failed refresh.
            _tokenRefreshGate.Release();
        }
    }

    /// <summary>
    /// 401 통지(소켓·REST 채널) 등 "현재 계정 컨텍스트가 서버에서 무효"일 때
    /// 저장 토큰으로 재수립을 시도하고 실패 시 로그인 화면으로 전환한다.
    /// bounded recovery: 진입 가드(중복 방지) + 10분 3회 제한 + 실패 전환.
    /// </summary>
    private async Task RecoverAccountContextAsync(string trigger)
    {
        // If a socket 401 and a REST 401 arrive together, the first sets the flag from 0 to 1 and
        // the second sees 1 and returns. The second trigger is dropped, not queued.
        if (Interlocked.CompareExchange(ref _accountRecovering, 1, 0) != 0)
        {
            return; // 이미 복구 중(동시 진입 방지)
        }

        string step = "recovery_start";
        Exception? firstEx = null;
        // Waits for any silent refresh in progress, so the two never refresh or save tokens at the
        // same time.
        await _tokenRefreshGate.WaitAsync();
        try
        {
            // Reaching ShowLogin here requires IsLoggedIn to be true with no account. When already
            // logged out, recovery simply returns.
            if (_accountInfo == null || !IsLoggedIn)
            {
                if (IsLoggedIn)
                {
                    ShowLogin(null, null, null, RecoveryFailure("no_session"));
                }

                return;
            }

            var now = DateTime.UtcNow;
            // The window restarts once more than 10 minutes have passed since it began. For
            // example, attempts at minutes 0, 2 and 5 are allowed, a fourth at minute 8 is
            // rejected, and one at minute 11 starts a new window.
            if (now - _recoveryWindowStart > TimeSpan.FromMinutes(10))
            {
                _recoveryWindowStart = now;
                _recoveryAttempts = 0;
            }

            // A successful recovery does not reset the count. Three successes within one window
            // still make the fourth trigger go to the login screen.
            if (++_recoveryAttempts > 3)
            {
                AppLogger.Warn("Auth", "계정 복구가 10분 내 3회를 초과 — 재로그인으로 전환");
                step = "recovery_limit";
                await _eventService.DisconnectAsync();
                ShowLogin(null, null, null, RecoveryFailure("recovery_limit"));
                return;
            }

            AppLogger.Warn("Auth",
                $"소켓 인증 실패 — 계정 컨텍스트 복구 시도 {_recoveryAttempts}/3");
            RestoredSession restored;
            try
            {
                // The live _accountInfo is passed in. If the saved token still works, its account
                // list is replaced in place.
                restored = await RestoreSessionAsync(_accountInfo);
            }
            catch (SessionStepException stepEx) when (stepEx.InnerException == null)
            {
                // These are step exceptions with no inner error, thrown directly by
                // RestoreSessionAsync for a missing refresh token, an unreadable token file or an
                // empty business token. Step exceptions that do carry an inner error fall through
                // to the outer catch.
                AppLogger.Warn("Auth",
                    "계정 복구 실패(" + stepEx.Step + ") — 재로그인 필요");
                step = stepEx.Step;
                firstEx = stepEx.FirstError;
                await _eventService.DisconnectAsync();
                ShowLogin(null, null, null, RecoveryFailure(stepEx.Step, first: stepEx.FirstError));
                return;
            }

            firstEx = restored.FirstError;
            step = "store_check";
            // As at startup, a session with no usable store is not resumed, so the socket is
            // closed and the user goes to login.
            if (!await EnsureValidCurrentBaAsync(restored.Account))
            {
                AppLogger.Warn("Auth", "계정 복구 실패(no_store) — 재로그인 필요");
                step = "no_store";
                await _eventService.DisconnectAsync();
                ShowLogin(null, null, null, RecoveryFailure("no_store", first: firstEx));
                return;
            }

            // Recovery always saves, because even the plain path replaced the account list in
            // memory.
            await SaveAccountInfoBestEffortAsync(restored.Account, "복구한 account_info");
            AppLogger.Info("Auth",
                $"계정 컨텍스트 복구 성공 — CurrentBaId={restored.Account.CurrentBaId}, 소켓 재연결");
            step = "login_success";
            // Re-runs the full login setup: handlers are re-attached, the socket reconnects,
            // notifications, PiP and polling are rebuilt, and the home page is navigated to again.
            OnLoginSuccess(restored.Account);
        }
        catch (SessionStepException stepEx)
        {
            // Failed steps and any other exception both disconnect the socket through the tolerant
            // helper before showing login, so a disconnect error cannot stop the switch.
            AppLogger.Error("Auth",
                "계정 복구 중 오류(" + stepEx.Step + "): " + SessionLossReason.Describe(stepEx.InnerException!));
            await DisconnectBeforeLoginAsync();
            ShowLogin(null, null, null, RecoveryFailure(stepEx.Step, stepEx.InnerException, stepEx.FirstError));
        }
        catch (Exception ex)
        {
            AppLogger.Error("Auth",
                "계정 복구 중 오류(" + step + "): " + SessionLossReason.Describe(ex));
            await DisconnectBeforeLoginAsync();
            ShowLogin(null, null, null, RecoveryFailure(step, ex, firstEx));
        }
        finally
        {
            // Both the gate and the entry flag are released whichever way the method ended, so the
            // next 401 can start a new recovery.
            _tokenRefreshGate.Release();
            Interlocked.Exchange(ref _accountRecovering, 0);
        }

        // Every recovery-time loss reason records whether a socket or a REST 401 started it.
        SessionLossReason RecoveryFailure(string step, Exception? error = null, Exception? first = null) =>
            new("recovery", step, error, first, trigger);
    }

    /// <summary>
    /// 계정 복구 실패로 로그인 화면에 전환하기 전 소켓을 해제한다.
    /// 여기서 실패해도 로그인 화면 전환은 계속한다.
    /// </summary>
    private async Task DisconnectBeforeLoginAsync()
    {
        try
        {
            // Called only from recovery's catch blocks. The other recovery exits call
            // DisconnectAsync directly.
            await _eventService.DisconnectAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Auth", "로그인 화면 전환 전 소켓 해제 실패: " + SessionLossReason.Describe(ex));
        }
    }

    /// <summary>
    /// Used for interactive login, startup restore and recovery, so every step here must tolerate
    /// running again for the same or a new account.
    /// </summary>
    private void OnLoginSuccess(AccountInfo accountInfo)
    {
        _accountInfo = accountInfo;

        AccountItems.Clear();
        // Unknown or null statuses add no suffix, leaving just the store name.
        static string StatusSuffix(string? status) => status switch
        {
            "UNDER_INSPECTION" => " [검수중]",
            "REJECTED" => " [반려]",
            "CREATED" => " [입점신청서 제출 전]",
            "INACTIVE" => " [비활성]",
            _ => "",
        };

        foreach (var ba in accountInfo.BusinessAccountList)
        {
            AccountItems.Add(new BizAccountDisplayItem
            {
                Id = ba.Id,
                DisplayName = ba.Name + StatusSuffix(ba.Status),
                IsSelected = ba.Id == accountInfo.CurrentBaId,
            });
        }

        var currentBa = accountInfo.BusinessAccountList.FirstOrDefault(a => a.Id == accountInfo.CurrentBaId);
        // No matching store gives a placeholder name and a null SelectedAccount, but login still
        // continues.
        CurrentAccountName = currentBa?.Name ?? "계정 없음";
        SelectedAccount = AccountItems.FirstOrDefault(a => a.Id == accountInfo.CurrentBaId);
        IsLoggedIn = true;

        // 진단: 실제 partnerType 값과 분포를 로그에 남긴다(값 불일치 여부 확정용).
        var allPartners = string.Join(", ", accountInfo.BusinessAccountList.Select(a => $"{a.Id}:'{a.PartnerType}'"));
        AppLogger.Info("Auth",
            $"[partnerType 진단] currentBaId='{currentBa?.Id}' partnerType='{currentBa?.PartnerType}' | all=[{allPartners}]");

        IsInitializing = false;

        // Initialize WebSocket
        _eventService.PrintEvent -= OnPrintEvent;
        // Each handler is removed before being added, which keeps exactly one subscription each
        // across repeated calls.
        _eventService.PrintEvent += OnPrintEvent;
        _eventService.OrderStatusChange -= OnOrderStatusChangeForPrint;
        _eventService.OrderStatusChange += OnOrderStatusChangeForPrint;
        _eventService.Unauthorized -= OnSocketUnauthorized;
        _eventService.Unauthorized += OnSocketUnauthorized;
        // 계정이 없으면(CurrentBaId<=0) 매장 채널 접속을 만들지 않는다.
        if (accountInfo.CurrentBaId <= 0)
        {
            AppLogger.Warn("Auth",
                $"CurrentBaId={accountInfo.CurrentBaId} — WebSocket 연결 생략 (계정 미확보)");
        }
        else if (IsCurrentPartnerSupported())
        {
            // Not awaited, so the rest of the setup runs while the socket connects.
            _eventService.ConnectAsync(accountInfo);
        }
        else
        {
            AppLogger.Info("Auth", "비-OBNELOR 매장 — WebSocket 연결 생략");
        }

        // Initialize PiP for current account
        StartTokenRefreshTimer();
        // PiP and polling both read _accountInfo, which was set at the top of this method.
        SetupPipForCurrentAccount();
        SetupOrderPollingForCurrentAccount();

        // Initialize NotificationService
        SetupNotifications(accountInfo);

        // 서버의 자동수락 설정으로 로컬 상태를 맞춘다.
        _ = SyncAutoAcceptAsync(accountInfo);

        // 직전 실행의 크래시 기록이 있으면 보고
        _ = CrashReporter.TryReportPreviousCrashAsync(accountInfo);

        // 설치 텔레메트리 보고
        _ = InstallTelemetry.ReportSeenAsync(accountInfo);

        // 자발적 로그아웃 마커는 이 로그인 성공으로 소거한다.
        _storage.Remove(VoluntaryLogoutKey);
        // Remove does not report failure, so a remaining file is detected with HasStoredData and
        // only logged.
        if (_storage.HasStoredData(VoluntaryLogoutKey))
        {
            AppLogger.Warn("MainWindow", "로그인 성공 후 로그아웃 마커 삭제 실패 — 다음 실행에서 복원 제한 가능");
        }

        // 세션 손실 뒤의 로그인 또는 프로세스의 첫 로그인에만 LOGIN_OK를 보낸다.
        var sessionWasLost = _sessionLostReported;
        // Examples: the first login in a process reports because _loginOkReported is false. A
        // login after ShowLogin reported a loss reports again. A recovery that succeeds without
        // ShowLogin does not. LogoutAsync leaves the flag true, so the next login also reports.
        _sessionLostReported = false;
        if (sessionWasLost || !_loginOkReported)
        {
            _loginOkReported = true;
            PosTelemetry.Report("LOGIN_OK");
        }

        // Navigation comes last, after every service for the account exists.
        NavigateByAvailableServices();
    }

    /// <summary>알림센터 자식 VM 생성·배선. 수락/거부는 OrderApiService 호출 후 UI 갱신까지 담당.</summary>
    private void SetupNotifications(AccountInfo accountInfo)
    {
        _notificationService?.Dispose();
        // Each handler below keeps a reference to this instance. After a store switch or logout
        // replaces the field, the old handlers stop.
        var notifications = new NotificationService(_eventService, accountInfo, appSettings: _appSettings);
        _notificationService = notifications;

        // The check is made before the API call and again after each await, because a switch or
        // logout can happen while a request is in flight.
        notifications.OnAcceptOrder += async (orderId, prepTime) =>
        {
            try
            {
                // 계정 전환·로그아웃으로 교체된 알림 서비스의 핸들러는 API 호출 전 중단.
                if (!ReferenceEquals(_notificationService, notifications)) return;
                // A new ApiClient is built from the captured account on each accept.
                var api = new OrderApiService(new ApiClient(accountInfo));
                await api.AcceptOrderAsync(orderId, prepTime);
                if (!ReferenceEquals(_notificationService, notifications)) return;
                _appSettings.RecordAcceptedPrepMinutes(prepTime);
                _eventService.NotifyOngoingOrdersChanged();

                // 소켓·폴링이 모두 비활성인 상태에서 팝업 수락 — 로컬 자동출력 폴백.
                // fail-open: 상세 재조회 실패 시 폴백 생략 + 오류 로그(수락 흐름은 성공 유지).
                if (!_eventService.IsConnected && !_eventService.FallbackPollingActive)
                {
                    try
                    {
                        AppLogger.Warn("Printer",
                            "소켓 미연결·폴링 비활성 중 팝업 수락 — 로컬 자동출력 폴백: order=" + orderId);
                        // If neither the socket nor polling is active, no accepted event will
                        // arrive to trigger printing, so the order is fetched and printed here. A
                        // failure in this block is logged and the accept still counts as
                        // successful.
                        var order = await api.GetOrderDetailAsync(orderId);
                        if (!ReferenceEquals(_notificationService, notifications)) return;
                        if (order != null)
                            await PrintOrderAsync(order);   // 주방+영수증
                        else
                            AppLogger.Error("Printer", "로컬 자동출력 폴백: 상세 조회 실패로 인쇄 생략: order=" + orderId);
                    }
                    catch (Exception fbEx)
                    {
                        AppLogger.Error("Printer", "수락 로컬 자동출력 폴백 실패: " + fbEx.Message);
                    }
                }
            }
            catch (Exception ex) { AppLogger.Error("Notification", "Accept failed: " + ex.Message); }
        };
        // Rejects send the cancel reason "STORE_ISSUE" and use the same staleness checks as
        // accepts.
        notifications.OnRejectOrder += async orderId =>
        {
            try
            {
                if (!ReferenceEquals(_notificationService, notifications)) return;
                var api = new OrderApiService(new ApiClient(accountInfo));
                await api.CancelOrderAsync(orderId, "STORE_ISSUE");
                if (!ReferenceEquals(_notificationService, notifications)) return;
                _eventService.NotifyOngoingOrdersChanged();
            }
            catch (Exception ex) { AppLogger.Error("Notification", "Reject failed: " + ex.Message); }
        };
    }

    /// <summary>
    /// 로그인 직후 서버의 자동수락 설정으로 로컬 자동수락 상태를 맞춘다.
    /// 조회 실패는 로그만 남기고 기존 로컬 값을 유지한다. 그 사이 매장이 바뀌었으면 결과를 버린다.
    /// </summary>
    private async Task SyncAutoAcceptAsync(AccountInfo accountInfo)
    {
        // The id is captured before the await so the result can be checked against the store that
        // is current when it arrives.
        var requestedBaId = accountInfo.CurrentBaId;
        try
        {
            var store = new StoreApiService(new ApiClient(accountInfo));
            var v = await store.GetAutoAcceptOrdersAsync();
            // SwitchAccountAsync changes CurrentBaId on the same object, so a result for the old
            // store is discarded. After logout, _accountInfo is null and the check also discards.
            if (_accountInfo?.CurrentBaId != requestedBaId)
            {
                AppLogger.Info("Notification",
                    $"자동수락 동기화 폐기(매장 전환됨): {requestedBaId}");
                return;
            }

            _appSettings.AutoAcceptOrdersEnabled = v;
            AppLogger.Info("Notification",
                $"자동수락 동기화: {_appSettings.AutoAcceptOrdersEnabled}");
        }
        catch (Exception ex)
        {
            // The current local value is left unchanged. After a store switch it is already false,
            // as SwitchAccountAsync set it.
            AppLogger.Error("Notification", "자동수락 동기화 실패(off 폴백): " + ex.Message);
        }
    }

    /// <summary>현재 선택된 비즈니스 계정 메타(partnerType·배달지원 등). 로그인 전·부재 시 null.</summary>
    private BizAccount? CurrentAccount => _accountInfo?.BusinessAccountList
        .FirstOrDefault(a => a.Id == _accountInfo.CurrentBaId);

    /// <summary>
    /// With no matching store, PartnerType is null and the store counts as supported.
    /// </summary>
    private bool IsCurrentPartnerSupported() => IsPartnerTypeSupported(CurrentAccount?.PartnerType);

    /// <summary>
    /// 비즈니스 계정(partnerType) 메타로 첫 화면을 결정한다.
    /// 비-OBNELOR 매장은 차단 화면, 그 외는 홈.
    /// </summary>
    private void NavigateByAvailableServices()
    {
        // Called from NavigateHome and after setup. It does nothing while no account has been set.
        if (_accountInfo == null)
        {
            return;
        }

        // 지원하지 않는 유형의 매장은 이용 차단
        if (!IsCurrentPartnerSupported())
        {
            // For example, partnerType "" passes the check, while any value other than
            // ObnelorPartnerType (compared case-sensitively) leads to the block screen.
            var account = CurrentAccount;
            AppLogger.Info("Auth",
                $"비-OBNELOR 매장 차단 — baId='{account?.Id}', partnerType='{account?.PartnerType}' → UnsupportedStore");
            Navigation.NavigateTo(new UnsupportedStoreViewModel(account?.Name ?? "", account?.PartnerType));
            return;
        }

        Navigation.NavigateTo(new welretec.ViewModels.Home.HomeViewModel(
            Navigation, _accountInfo, _eventService, _appSettings, _printerService, AppUpdate));
    }

    /// <summary>
    /// Exposes the shared socket service to the view layer.
    /// </summary>
    public OrderEventService EventService => _eventService;

    private void OnPipOrderEvent(object? sender, SocketEvent e)
    {
        // Socket events are raised off the UI thread, so the count is reloaded on the UI thread,
        // where it sets Pip.NewOrderCount.
        Dispatcher.UIThread.Post(() => _ = LoadPipOrderCountAsync());
    }

    private void SetupPipForCurrentAccount()
    {
        // Handlers are removed first, so a store without pickup is left with no PiP subscriptions
        // from the previous store.
        _eventService.NewOrder -= OnPipOrderEvent;
        _eventService.OrderStatusChange -= OnPipOrderEvent;

        if (_accountInfo == null)
        {
            _pipOrderApi = null;
            Pip.NewOrderCount = 0;
            return;
        }

        var currentBa = _accountInfo.BusinessAccountList.FirstOrDefault(a => a.Id == _accountInfo.CurrentBaId);
        // Comparing with true treats a null store or a null service list as having no pickup.
        var hasPickup = currentBa?.AvailableServices?.Contains("pickup") == true;

        if (hasPickup)
        {
            _pipOrderApi = new OrderApiService(new ApiClient(_accountInfo));
            _eventService.NewOrder += OnPipOrderEvent;
            _eventService.OrderStatusChange += OnPipOrderEvent;
            Pip.NewOrderCount = 0;
            _ = LoadPipOrderCountAsync();
        }
        else
        {
            _pipOrderApi = null;
            Pip.NewOrderCount = 0;
        }
    }

    private void SetupOrderPollingForCurrentAccount()
    {
        _orderPollingService?.Dispose();
        _orderPollingService = null;

        // Polling needs the same conditions as the socket connection plus the "pickup" service.
        // The existing instance is disposed first in every case.
        if (_accountInfo == null || _accountInfo.CurrentBaId <= 0 || !IsCurrentPartnerSupported())
        {
            return;
        }

        var currentBa = _accountInfo.BusinessAccountList.FirstOrDefault(a => a.Id == _accountInfo.CurrentBaId);
        if (currentBa?.AvailableServices?.Contains("pickup") != true)
        {
            return;
        }

        var api = new OrderApiService(new ApiClient(_accountInfo));
        // The polling service gets the snapshot and detail calls for this account, plus the event
        // service's synthetic raise methods. Orders it detects are therefore delivered to the same
        // subscribers as socket events.
        _orderPollingService = new OrderPollingFallbackService(
            _eventService,
            api.GetOngoingOrderSnapshotsAsync,
            _eventService.RaiseSyntheticNewOrder,
            _eventService.RaiseSyntheticOrderStatusChange,
            api.GetOrderDetailRawAsync);
        _orderPollingService.Start();
    }

    private OrderApiService? _pipOrderApi;

    private async Task LoadPipOrderCountAsync()
    {
        // A null API, which means no pickup or logged out, leaves the count as it is.
        if (_pipOrderApi == null) return;
        try
        {
            var counts = await _pipOrderApi.GetOrderCountAsync();
            Pip.NewOrderCount = counts.New;
        }
        catch (Exception ex) { AppLogger.Error("Pip", "LoadPipOrderCount failed: " + ex.Message); }
    }

    /// <summary>
    /// An async void event handler. PrintFromSocketPayloadAsync catches its own exceptions, so none
    /// escape here.
    /// </summary>
    private async void OnPrintEvent(object? sender, SocketEvent e)
    {
        AppLogger.Info("Printer", "Print event received");
        await PrintFromSocketPayloadAsync(e, "print event");
    }

    /// <summary>
    /// 주문 상태 변경 중 ACCEPTED로 전이된 주문에 대해 자동 인쇄.
    /// 서버가 ORDER_PRINT를 발화하지 않는 환경(staging) 대비.
    /// </summary>
    private async void OnOrderStatusChangeForPrint(object? sender, SocketEvent e)
    {
        // Non-JSON payloads are ignored silently, and any other status ends the handler before
        // printing.
        if (e.Data is not JsonElement body) return;
        try
        {
            // 소켓 ORDER_STATUS_CHANGE 본문은 { "order": { ... } } 형태 — 안쪽 객체 기준으로 파싱
            var order = OrderApiService.ParseOrder(
                body.ValueKind == JsonValueKind.Object && body.TryGetProperty("order", out var orderEl)
                    ? orderEl : body);
            if (order.Status != OrderStatus.Accepted) return;

            AppLogger.Info("Printer", "Order " + order.Id + " transitioned to ACCEPTED, auto-printing");
            await PrintOrderAsync(order);
        }
        catch (Exception ex) { AppLogger.Error("Printer", "Auto-print (status change) failed: " + ex.Message); }
    }

    /// <summary>
    /// 소켓 인쇄 이벤트 자동 인쇄 본체: 페이로드 파싱·유효성 검사·PrintOrderAsync(주방+영수증).
    /// </summary>
    private async Task PrintFromSocketPayloadAsync(SocketEvent e, string triggerLabel)
    {
        // Non-JSON payloads are logged rather than dropped, unlike the status-change handler.
        if (e.Data is not JsonElement body)
        {
            AppLogger.Error("Printer", triggerLabel + ": Data is not a JsonElement");
            return;
        }

        try
        {
            // The same unwrapping as for status changes: an "order" property is used if present,
            // otherwise the whole body.
            var payload = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("order", out var orderEl)
                ? orderEl
                : body;
            var order = OrderApiService.ParseOrder(payload);
            // An order without an id is not printed. The payload's keys are logged to show what
            // arrived.
            if (string.IsNullOrEmpty(order.Id))
            {
                AppLogger.Error("Printer", triggerLabel + ": parsed order has empty id (payload keys=" +
                    string.Join(",", payload.EnumerateObject().Select(p => p.Name)) + ")");
                return;
            }

            AppLogger.Info("Printer", $"Auto-print from {triggerLabel}: order {order.Id} (num={order.OrderNumber})");
            await PrintOrderAsync(order);
        }
        catch (Exception ex) { AppLogger.Error("Printer", "Auto-print failed: " + ex.Message); }
    }

    private async Task PrintOrderAsync(Order order)
    {
        // Print both the kitchen order form and the receipt.
        var orderFormResult = await _printerService.PrintOrderFormAsync(order);
        // The order form prints before the receipt. If the first call throws, the receipt is
        // skipped and the exception goes to the caller's catch.
        AppLogger.Info("Printer", $"OrderForm: attempted {orderFormResult.Slots.Count}, succeeded {orderFormResult.Slots.Count(s => s.Success)}");
        var receiptResult = await _printerService.PrintOrderReceiptAsync(order);
        AppLogger.Info("Printer", $"Receipt: attempted {receiptResult.Slots.Count}, succeeded {receiptResult.Slots.Count(s => s.Success)}");
    }

    [RelayCommand]
    private void ToggleAccountDropdown()
    {
        IsAccountDropdownOpen = !IsAccountDropdownOpen;
    }

    [RelayCommand]
    private async Task SwitchAccountAsync(BizAccountDisplayItem? item)
    {
        // The dropdown closes even when nothing is switched.
        IsAccountDropdownOpen = false;
        // Choosing the already-current store, or having no session, changes nothing.
        if (item == null || _accountInfo == null || item.Id == _accountInfo.CurrentBaId)
        {
            return;
        }

        // 이전 매장의 알림·폴링·소켓을 정리한다.
        _notificationService?.Dispose();
        _notificationService = null;
        _orderPollingService?.Dispose();
        _orderPollingService = null;
        // The old store's socket is closed before CurrentBaId changes, so no event for the old
        // store is handled under the new id.
        await _eventService.DisconnectAsync();

        // The shared account object is changed in place, which SyncAutoAcceptAsync uses to spot
        // results for the old store.
        _accountInfo.CurrentBaId = item.Id;
        await SaveAccountInfoBestEffortAsync(_accountInfo, "전환한 매장");

        foreach (var ai in AccountItems)
        {
            ai.IsSelected = ai.Id == item.Id;
        }

        var currentBa = _accountInfo.BusinessAccountList.FirstOrDefault(a => a.Id == item.Id);
        CurrentAccountName = currentBa?.Name ?? "";
        SelectedAccount = item;

        // 이전 매장의 자동수락 설정이 새 매장에 이월되지 않도록 끄고, 서버 조회로 다시 맞춘다.
        _appSettings.AutoAcceptOrdersEnabled = false;

        // 새 매장 기준으로 알림을 다시 구성한다.
        SetupNotifications(_accountInfo);

        // Unsupported stores get no socket, and NavigateByAvailableServices then shows the block
        // screen.
        if (IsCurrentPartnerSupported())
        {
            _eventService.ConnectAsync(_accountInfo);
        }

        SetupPipForCurrentAccount();
        SetupOrderPollingForCurrentAccount();
        // Neither call is awaited. The auto-accept sync discards its result if another switch
        // happens before it returns.
        _ = SyncAutoAcceptAsync(_accountInfo);
        _ = InstallTelemetry.ReportSeenAsync(_accountInfo);
        NavigateByAvailableServices();
    }

    [RelayCommand]
    private void NavigateHome()
    {
        IsAccountDropdownOpen = false;
        // While logged out, the login screen stays in place.
        if (IsLoggedIn)
        {
            NavigateByAvailableServices();
        }
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        AppLogger.Info("MainWindow", "로그아웃 버튼 클릭 — 세션 정리 시작");
        IsAccountDropdownOpen = false;
        // The timer is stopped first, so no new silent refresh starts while logout holds the gate.
        StopTokenRefreshTimer();
        // Waits for any refresh or recovery in progress, so none of them saves tokens after the
        // files are removed.
        await _tokenRefreshGate.WaitAsync();
        try
        {
        // 재시작 시 자동 복원을 막는 마커를 먼저 남긴다.
        try
        {
            // The marker is written first, so that if a later step fails or the file deletions do
            // not take, the next start still skips the automatic restore.
            await _storage.SaveAsync(VoluntaryLogoutKey, true);
        }
        catch (Exception markerEx)
        {
            AppLogger.Warn("MainWindow",
                "로그아웃 마커 저장 실패: " + markerEx.GetType().Name);
        }

        if (_accountInfo != null)
        {
            // Sign-out uses the in-memory business token before the account is cleared.
            var signedOut = await _bizAuth.SignOutAsync(_accountInfo.BusinessUserToken);
            AppLogger.Info("MainWindow", "Business-Gateway sign_out 결과: "
                + (signedOut ? "성공" : "실패"));
        }

        // OIDC 토큰 revoke (best-effort — 실패해도 로컬 토큰 파일은 삭제됨).
        // 로그인 중 갱신된 회전본은 같은 OidcAuthService 인스턴스에만 있으므로 우선 사용한다.
        try
        {
            var savedTokens = await _storage.LoadAsync<welretec.Services.Auth.TokenResponse>("oidc_tokens");
            // The in-memory tokens are preferred because a refresh during this session may have
            // rotated the refresh token.
            var refreshToken = _oidcAuth.Tokens?.RefreshToken ?? savedTokens?.RefreshToken;
            if (string.IsNullOrEmpty(refreshToken))
            {
                AppLogger.Warn("MainWindow", "OIDC revoke 생략 — 사용 가능한 refresh token 없음");
            }
            else
            {
                await _oidcAuth.RevokeTokenAsync(refreshToken);
                AppLogger.Info("MainWindow", "OIDC revoke 성공");
            }
        }
        catch (Exception revokeEx)
        {
            AppLogger.Warn("MainWindow",
                "OIDC revoke 실패: " + revokeEx.GetType().Name);
        }

        // Stop services associated with the logged-in account
        _notificationService?.Dispose();
        _notificationService = null;
        _orderPollingService?.Dispose();
        _orderPollingService = null;
        // Every account-bound handler is removed, including Unauthorized and the PiP handlers that
        // ShowLogin leaves attached.
        _eventService.PrintEvent -= OnPrintEvent;
        _eventService.OrderStatusChange -= OnOrderStatusChangeForPrint;
        _eventService.Unauthorized -= OnSocketUnauthorized;
        _eventService.NewOrder -= OnPipOrderEvent;
        _eventService.OrderStatusChange -= OnPipOrderEvent;
        _pipOrderApi = null;
        Pip.NewOrderCount = 0;

        try
        {
            // A disconnect failure is only logged, so the local files below are still removed.
            await _eventService.DisconnectAsync();
        }
        catch (Exception leaveEx)
        {
            AppLogger.Warn("MainWindow",
                "WebSocket 종료 실패: " + leaveEx.GetType().Name);
        }

        _storage.Remove("account_info");
        _storage.Remove("oidc_tokens");
        _accountInfo = null;
        // A file that remains is detected and logged. The marker written earlier still prevents a
        // restore at the next start.
        if (_storage.HasStoredData("account_info") || _storage.HasStoredData("oidc_tokens"))
        {
            AppLogger.Warn("MainWindow",
                "로컬 세션 파일 삭제 실패 — 재시작 시 로그아웃 마커로 복원 차단");
        }
        else
        {
            AppLogger.Info("MainWindow", "로컬 계정·OIDC 토큰 정리 완료 — 로그인 화면으로 이동");
        }

        }
        finally
        {
            // The gate is released before ShowLogin, which does not take it.
            _tokenRefreshGate.Release();
        }

        // 수동 로그아웃 보고
        PosTelemetry.Report("LOGOUT");

        // 자발적 로그아웃은 세션 손실로 보고하지 않는다.
        _sessionLostReported = true;

        // Because the session-lost flag was set just above, this call sends no AUTH_SESSION_LOST.
        ShowLogin(requireInteractiveLogin: true);
    }

    /// <summary>
    /// Formats month and day with the Korean suffixes: the month is zero-padded to two digits, the
    /// day is not padded, the weekday is the ko-KR abbreviation, and the time uses a 24-hour clock.
    /// </summary>
    private static string FormatCurrentTime()
    {
        var now = DateTime.Now;
        var culture = new System.Globalization.CultureInfo("ko-KR");
        var dayOfWeek = now.ToString("ddd", culture);
        return $"{now:MM}월 {now.Day}일 ({dayOfWeek}) {now:HH:mm}";
    }
}
