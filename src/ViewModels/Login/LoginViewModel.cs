/*
 * Runs the sign-in screen. The login command starts an OIDC authorize and code exchange, then
 * signs in to the business platform with the access token. It loads the business accounts, picks
 * one, saves the tokens and account info, and passes the account to the success callback. Each
 * attempt owns a CancellationTokenSource held in _loginCts. Starting a new attempt cancels the old
 * one, and only the attempt whose source is still current may clear the loading state, show errors
 * or run the completion callback. Failures become a headline and a detail message, and each
 * attempt's outcome goes to session diagnostics.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using welretec.Models;
using welretec.Services;
using welretec.Services.Auth;
using welretec.Services.Diagnostics;
using welretec.Services.Telemetry;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace welretec.ViewModels.Login
{
    public partial class LoginViewModel : ViewModelBase
    {
        private readonly OidcAuthService _oidcAuth;
        private readonly BizPlatformAuthService _bizAuth;
        private readonly LocalStorageService _storage;
        private readonly NavigationService _navigation;
        /// <summary>
        /// Receives the account info only after both storage saves have finished.
        /// </summary>
        private readonly Action<AccountInfo> _onLoginSuccess;
        private readonly Action _onLoginCompleted;
        private readonly bool _requireInteractiveLogin;
        /// <summary>
        /// One window serves two purposes: it blocks repeat clicks in Login, and it is the delay
        /// before EnableLoginRetryAfterCooldownAsync offers a retry.
        /// </summary>
        private static readonly TimeSpan LoginRetryCooldown = TimeSpan.FromSeconds(5);

        [ObservableProperty]
        private bool _isLoading;

        /// <summary>
        /// Set true only by the cooldown task, and only while the same attempt is still loading;
        /// cleared when an attempt starts or finishes.
        /// </summary>
        [ObservableProperty]
        private bool _isLoginRetryEnabled;

        [ObservableProperty]
        private string? _statusMessage;

        [ObservableProperty]
        private string? _errorMessage;

        [ObservableProperty]
        private string? _errorDetail;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LoginButtonText))]
        private bool _needsDifferentAccount;

        /// <summary>
        /// Non-null while an attempt is in flight; its identity marks which attempt is current.
        /// </summary>
        private CancellationTokenSource? _loginCts;
        private DateTime? _lastLoginAttemptUtc;

        /// <summary>
        /// True when the view model was built to force a prompt or the last failure asked for
        /// another account; RunLoginAsync reads it before resetting NeedsDifferentAccount.
        /// </summary>
        internal bool RequiresLoginPrompt => _requireInteractiveLogin || NeedsDifferentAccount;

        public string LoginButtonText => RequiresLoginPrompt ? "다른 계정으로 로그인" : "당근으로 시작하기";

        /// <summary>
        /// Sends logs without an account session, so it works from the login screen.
        /// </summary>
        public Help.HelpRequestViewModel HelpRequest { get; } = new(
            requiresStoreName: true,
            send: LogReportService.SendUnauthenticatedAsync);

        public LoginViewModel(
            OidcAuthService oidcAuth,
            BizPlatformAuthService bizAuth,
            LocalStorageService storage,
            NavigationService navigation,
            Action<AccountInfo> onLoginSuccess,
            Action? onLoginCompleted = null,
            bool requireInteractiveLogin = false)
        {
            _oidcAuth = oidcAuth;
            _bizAuth = bizAuth;
            _storage = storage;
            _navigation = navigation;
            _onLoginSuccess = onLoginSuccess;
            // A missing completion callback becomes a no-op so the finally block can call it
            // unconditionally.
            _onLoginCompleted = onLoginCompleted ?? (() => { });
            _requireInteractiveLogin = requireInteractiveLogin;
            NeedsDifferentAccount = requireInteractiveLogin;
        }

        /// <summary>
        /// Builds its own services and discards the logged-in account.
        /// </summary>
        public LoginViewModel()
            : this(
                new OidcAuthService(),
                new BizPlatformAuthService(),
                new LocalStorageService(),
                new NavigationService(),
                _ => { },
                requireInteractiveLogin: false)
        {
        }

        [RelayCommand]
        private void Login()
        {
            var nowUtc = DateTime.UtcNow;
            // An in-flight attempt younger than the cooldown ignores the click, e.g. started at 0
            // s, clicked at 3 s; at 6 s the click goes through. With no attempt in flight, there
            // is no wait.
            if (_loginCts != null && IsWithinLoginRetryCooldown(_lastLoginAttemptUtc, nowUtc))
                return;

            _lastLoginAttemptUtc = nowUtc;
            IsLoginRetryEnabled = false;
            // Cancelling makes the old attempt stop at its next token check. It also makes the old
            // attempt skip its state reset, because _loginCts now points to the new source.
            _loginCts?.Cancel();
            var cts = _loginCts = new CancellationTokenSource();
            // Both tasks are fire-and-forget; RunLoginAsync catches its own exceptions.
            _ = EnableLoginRetryAfterCooldownAsync(cts);
            _ = RunLoginAsync(cts);
        }

        /// <summary>
        /// The comparison is strict, so exactly five seconds after the last attempt counts as
        /// outside the cooldown.
        /// </summary>
        internal static bool IsWithinLoginRetryCooldown(DateTime? lastAttemptUtc, DateTime nowUtc)
            => lastAttemptUtc.HasValue && nowUtc - lastAttemptUtc.Value < LoginRetryCooldown;

        private async Task EnableLoginRetryAfterCooldownAsync(CancellationTokenSource cts)
        {
            try
            {
                await Task.Delay(LoginRetryCooldown, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation means a newer attempt replaced this one, so no retry is offered.
                return;
            }

            // By this time the attempt may have finished or been replaced, and either case leaves
            // the retry disabled.
            if (ReferenceEquals(cts, _loginCts) && IsLoading)
                IsLoginRetryEnabled = true;
        }

        /// <summary>
        /// 사용자에게 보여줄 실패 정보를 적용하고, 차단 사유(BlockedReason)가 있으면 LOGIN_FAIL 텔레메트리를 보낸다.
        /// </summary>
        public void ApplyFailure(LoginFailure failure, string? obnelorUserId = null, long? businessUserId = null)
        {
            StatusMessage = null;
            ErrorMessage = failure.Headline;
            ErrorDetail = failure.Detail;
            // Keeping this flag makes the next attempt pass forceLogin: true to the authorize
            // step.
            NeedsDifferentAccount = failure.NeedsDifferentAccount;

            if (failure.BlockedReason != null)
            {
                PosTelemetry.Report("LOGIN_FAIL", new Dictionary<string, object?>
                {
                    ["reason"] = failure.BlockedReason,
                    ["obnelorUserId"] = obnelorUserId,
                    ["businessUserId"] = businessUserId,
                });
            }
        }

        private async Task RunLoginAsync(CancellationTokenSource cts)
        {
            // Captured before NeedsDifferentAccount is reset below, so a previous failure still
            // forces the prompt.
            var promptLogin = RequiresLoginPrompt;
            string? obnelorUserId = null;
            long? businessUserId = null;
            int? accountCount = null;
            // Updated as stages succeed or fail; the finally block records whatever value it
            // holds.
            var outcome = "error:authorize";
            IsLoading = true;
            StatusMessage = null;
            ErrorMessage = null;
            ErrorDetail = null;
            NeedsDifferentAccount = false;
            // Names the current stage for log lines and for LoginFailurePresenter.FromException.
            var step = "authorize";

            try
            {
                step = "authorize";
                StatusMessage = "당근 계정으로 로그인 중…";
                AppLogger.Info("Login", $"로그인 authorize 시작 (prompt_login={promptLogin})");
                // Only the authorize call takes the token. Later stages are checked for
                // cancellation after the accounts load and again before the success callback.
                var code = await _oidcAuth.AuthorizeAsync(cts.Token, forceLogin: promptLogin);

                step = "token";
                StatusMessage = "로그인 정보 확인 중…";
                var tokens = await _oidcAuth.ExchangeCodeAsync(code);

                // May be null; the log lines then print "?".
                obnelorUserId = IdTokenClaims.TryGetObnelorUserId(tokens.IdToken);

                step = "signin";
                StatusMessage = "계정 인증 중…";
                var signIn = await _bizAuth.SignInAsync(tokens.AccessToken);
                businessUserId = signIn.BusinessUserId;
                AppLogger.Info("Login", $"[signin] 성공 obnelorUserId={obnelorUserId ?? "?"} businessUserId={signIn.BusinessUserId}");

                step = "accounts";
                StatusMessage = "매장 정보 불러오는 중…";
                var accounts = await _bizAuth.GetBusinessAccountsAsync(signIn.BusinessUserToken);
                accountCount = accounts.Count;
                // A cancelled or superseded attempt stops here, before it shows a result or saves
                // anything.
                cts.Token.ThrowIfCancellationRequested();
                // A null result means the sign-in worked but no account qualifies.
                var current = BizAccountSelector.SelectPreferred(accounts);
                if (current == null)
                {
                    // 로그인 자체는 성공했지만 유효한 BA가 없다 → 로그인 실패로 처리한다.
                    AppLogger.Warn(
                        "Login",
                        $"로그인은 성공했지만 유효한 매장(비즈니스 계정)이 없음 — 로그인 실패로 처리 (accounts={accounts.Count}, " +
                        $"obnelorUserId={obnelorUserId ?? "?"}, businessUserId={signIn.BusinessUserId})");
                    outcome = "no_store";
                    ApplyFailure(LoginFailurePresenter.NoStore(), obnelorUserId, businessUserId);
                    // Returning here still runs the finally block, which records "no_store" and
                    // clears the loading state.
                    return;
                }

                var accountInfo = new AccountInfo
                {
                    BusinessUserToken = signIn.BusinessUserToken,
                    BusinessUserId = signIn.BusinessUserId,
                    CurrentBaId = current.Id,
                    BusinessAccountList = accounts,
                };

                // Tokens are saved before account info, and both are saved before the success
                // callback runs.
                await _storage.SaveAsync("oidc_tokens", tokens);
                await _storage.SaveAsync("account_info", accountInfo);

                StatusMessage = null;

                // 취소 후 async 계속 실행이 메인 창을 다시 숨겨(윈도우 플리커)를 예방
                cts.Token.ThrowIfCancellationRequested();
                outcome = "ok";
                _onLoginSuccess(accountInfo);
            }
            catch (OperationCanceledException)
            {
                outcome = "cancelled";
                // A token that was not cancelled means the exception came from another source. The
                // log then names the step as a likely timeout instead of a user cancel.
                if (cts.IsCancellationRequested)
                    AppLogger.Info("Login", "로그인 시도가 취소되었습니다 (사용자 재시도 또는 취소).");
                else
                    AppLogger.Warn("Login", $"[{step}] OperationCanceled(사용자 취소 아님 — 네트워크 타임아웃 등 의심)");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Login", $"[{step}] 실패 (obnelorUserId={obnelorUserId ?? "?"}, businessUserId={businessUserId?.ToString() ?? "?"})", ex);
                var failure = LoginFailurePresenter.FromException(ex, step, AppLogger.CurrentLogPath);
                // A blocked reason replaces the generic outcome; otherwise a failure at the token
                // exchange records "error:token".
                outcome = failure.BlockedReason ?? $"error:{step}";
                // As in finally, a superseded attempt leaves the messages to the newer attempt.
                if (!ReferenceEquals(cts, _loginCts)) return;
                StatusMessage = null;
                ApplyFailure(failure, obnelorUserId, businessUserId);
            }
            finally
            {
                // Runs for every outcome, including cancelled and replaced attempts.
                SessionDiagnostics.RecordLoginAttempt(new LoginAttemptInfo(obnelorUserId, businessUserId, accountCount, outcome));

                // A replaced attempt leaves the loading state, the retry flag and the current
                // source to the newer attempt.
                if (ReferenceEquals(cts, _loginCts))
                {
                    IsLoading = false;
                    IsLoginRetryEnabled = false;
                    _loginCts = null;
                    // An exception from the callback is logged and does not skip disposing the
                    // source.
                    try
                    {
                        _onLoginCompleted();
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn("Login", $"로그인 완료 후 메인 창 활성화 실패: {ex.Message}");
                    }
                }
                cts.Dispose();
            }
        }

        /// <summary>
        /// Opens the help window bound to the shared HelpRequest, so entered fields are kept
        /// between openings.
        /// </summary>
        [RelayCommand]
        private Task OpenLogSendDialogAsync() => Views.Help.HelpRequestWindow.ShowAsync(HelpRequest);
    }
}
