using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using welretec.Models;
using welretec.Services;
using welretec.Services.Api;
using welretec.Services.Auth;
using welretec.Services.Browser;

namespace welretec.ViewModels.Common;

public partial class OperationStatusViewModel : ObservableObject
{
    /// <summary>
    /// True only while a poll loop's token source exists; CancelPollLoop clears it, so this turns
    /// false as soon as polling is stopped or restarted.
    /// </summary>
    internal bool IsPolling => _pollCts != null;

    // 소켓 CONNECTED 직후 즉시 갱신으로도 POSClient 의 retry 완료를 놓친 경우의 재시도 간격.
    internal TimeSpan SocketConnectRetryInterval { get; set; } = TimeSpan.FromSeconds(15);
    /// <summary>
    /// With the defaults, the socket-connect refresh does the first load plus up to 6 retries 15 s
    /// apart, so it does at most 7 loads over about 90 s.
    /// </summary>
    internal int SocketConnectRetryMax { get; set; } = 6;

    private readonly IStoreApiService _storeApi;
    private readonly long _businessAccountId;
    private CancellationTokenSource? _pollCts;
    private CancellationTokenSource? _socketConnectRefreshCts;

    // LoadAsync 는 폴링 루프와 UI(액션 완료/앱 시작) + 소켓-연결 즉시 갱신 fire-and-forget 에서
    // 동시에 호출된다. 응답은 HTTP 왕복 시간이 들쭉날쭉해 요청 순서대로 돌아온다는 보장이 없다.
    // 발급 순번(_requestVersion)과 가장 최근에 UI 에 반영된 순번(_appliedVersion)을 비교해,
    // 자신보다 최근에 적용된 게 있으면 늦게 돌아온 응답으로 보고 UI(Status·KycRemainingDays)를
    // 건드리지 않는다.
    private int _requestVersion;
    private int _appliedVersion;

    private string? _lastSnapshot;

    [ObservableProperty]
    private int? _kycRemainingDays;

    [ObservableProperty]
    private OperationStatusView _status = new()
    {
        Indicator = StatusIndicator.RedDot,
        Text = "확인 중..."
    };

    // 임시 마감 확인 팝업.
    [ObservableProperty]
    private bool _isTempCloseDialogOpen;

    [ObservableProperty]
    private bool _isTempCloseLoading;

    /// <summary>
    /// A businessAccountId of 0 means unset. OpenOperationTimeSettings then only logs, and the
    /// status log line shows baId=0.
    /// </summary>
    public OperationStatusViewModel(IStoreApiService storeApi, long businessAccountId = 0)
    {
        _storeApi = storeApi;
        _businessAccountId = businessAccountId;
    }

    public OperationStatusViewModel()
        : this(new StoreApiService(new ApiClient(new AccountInfo())))
    {
    }
    public void StartPolling()
    {
        // Cancel any running loop first, so calling StartPolling twice never leaves two loops
        // loading in parallel.
        CancelPollLoop();
        _pollCts = new CancellationTokenSource();
        _ = PollLoopAsync(_pollCts.Token);
    }

    public void StopPolling()
    {
        CancelPollLoop();
        _socketConnectRefreshCts?.Cancel();
    }

    // 로그아웃 새 세션 시작 등 — 메인 창 안에서 VM 만 재사용할 때 새로 StartPolling 하기
    // 전에 이전 세션 폴 Task 가 이어지지 않도록 StopPolling 과 같은 취소를 한다. 멱등.
    private void CancelPollLoop()
    {
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
    }

    // 소켓 CONNECTED 이벤트 직후 서버 상태를 즉시 갱신한다. POS 오프라인으로 마감된 상태로
    // 보이는 동안에는 SocketConnectRetryInterval 간격으로 SocketConnectRetryMax 회까지 재시도한다.
    public async Task RefreshAfterSocketConnectedAsync()
    {
        // Each call cancels the previous refresh, so only the newest retry loop keeps running.
        _socketConnectRefreshCts?.Cancel();
        var cts = new CancellationTokenSource();
        _socketConnectRefreshCts = cts;
        try
        {
            var attempt = 0;
            while (true)
            {
                var info = await LoadAsync();
                // LoadAsync 가 null 이면(실패했거나 늦게 온 응답이라 UI 에 적용되지 않은 경우)
                // 상태 판정이 불가능하므로 계속 재시도한다.
                var mayBeClosedByPosOffline = info == null || MayBeClosedByPosOffline(info);
                // Cancellation is checked after the load, so a cancelled run still applies that
                // one load. The attempt counter only counts retries, not the first load.
                if (cts.IsCancellationRequested || !mayBeClosedByPosOffline || attempt >= SocketConnectRetryMax)
                    return;

                await Task.Delay(SocketConnectRetryInterval, cts.Token);

                attempt++;
            }
        }
        catch (OperationCanceledException)
        {
            // 새 갱신 요청이나 StopPolling 으로 취소된 경우 — 정상적인 중단이므로 조용히 끝낸다.
            return;
        }
        finally
        {
            // Clear the field only if it still holds this run's source. A newer call may have
            // replaced it, and clearing that one would leave StopPolling nothing to cancel.
            if (ReferenceEquals(_socketConnectRefreshCts, cts))
                _socketConnectRefreshCts = null;

            cts.Dispose();
        }
    }

    // 서버 상태가 ACTIVE 인데 운영 상태가 CLOSED 면 POS 오프라인으로 마감된 것일 수 있다.
    private static bool MayBeClosedByPosOffline(StoreOperationInfo info)
    {
        return info != null
            && info.Status == "ACTIVE"
            && info.OperationStatus == "CLOSED";
    }

    /// <summary>
    /// The loop waits 60 s before its first load. Any immediate load has to come from the caller.
    /// </summary>
    private async Task PollLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Task.Delay reports cancellation as TaskCanceledException, which ends the loop
                // quietly.
                await Task.Delay(TimeSpan.FromSeconds(60), ct);
            }
            catch (TaskCanceledException)
            {
                break;
            }

            if (ct.IsCancellationRequested)
                break;

            await LoadAsync();
        }
    }

    public async Task<StoreOperationInfo?> LoadAsync()
    {
        // The version is taken before the await, so the order in which requests were issued
        // decides, not the order in which responses arrive.
        var version = ++_requestVersion;

        try
        {
            var info = await _storeApi.GetOperationInfoAsync();

            // 더 최근 요청(사용자가 상태 변경 직후 등)이 이미 UI 에 반영됐으면 이 늦게 온
            // 응답이 그 결과를 덮어쓰지 않게 폐기한다.
            if (version < _appliedVersion)
                return null;
            _appliedVersion = version;

            Status = OperationStatusView.From(info);
            // The log line is written only when this snapshot differs from the last one, so
            // unchanged 60 s polls add nothing to the log.
            var snapshot =
                $"status={info.Status}, operation={info.OperationStatus}, " +
                $"allDay={info.Is24Hours}, hasHours={info.HasBusinessHours}";
            if (_lastSnapshot != snapshot)
            {
                AppLogger.Info(
                    "OperationStatus",
                    $"영업 상태 조회: baId={_businessAccountId}, {snapshot}");
                _lastSnapshot = snapshot;
            }

            // 서버 값을 그대로 보여준다 — 값이 실제로 바뀐 경우에만 통지된다.
            KycRemainingDays = info.KycRemainingDays;

            return info;
        }
        catch (Exception ex)
        {
            AppLogger.Error("OperationStatus", "Load failed: " + ex.Message);
            // Only the initial placeholder is replaced. Once a real status has been shown, a
            // failed load leaves it on screen.
            if (Status.Text == "확인 중...")
            {
                Status = new OperationStatusView
                {
                    Indicator = StatusIndicator.RedDot,
                    Text = "확인 불가"
                };
            }

            return null;
        }
    }

    [RelayCommand]
    private async Task InvokeAction()
    {
        switch (Status.Action)
        {
            case OperationStatusAction.PauseOperation:
                // 활성 배너 버튼은 바로 마감하지 않고 확인 팝업을 띄운다.
                IsTempCloseDialogOpen = true;
                break;
            case OperationStatusAction.ResumeOperation:
                await SetManualClosureAsync(closed: false);
                break;
            case OperationStatusAction.ResumeOrderReception:
                await ResumeOrderReceptionAsync();
                break;
            case OperationStatusAction.ShowOperationHoursGuide:
                OpenOperationTimeSettings();
                break;
            case OperationStatusAction.KycCertification:
                StartKycCertification();
                break;
            case OperationStatusAction.MenuManagement:
                break;
        }
    }

    // 운영 시간 설정 페이지를 브라우저로 연다(SSO 교환 없이 URL 직접 이동).
    private void OpenOperationTimeSettings()
    {
        if (_businessAccountId <= 0)
        {
            AppLogger.Error("OperationStatus", "OpenOperationTimeSettings: businessAccountId 미설정");
            return;
        }

        var url = AppConfig.OperationTimeUrl(_businessAccountId);
        try
        {
            BrowserLauncher.OpenUrl(url, false);
        }
        catch (Exception ex)
        {
            AppLogger.Error("OperationStatus", "OpenOperationTimeSettings failed: " + ex.Message);
        }
    }

    // 팝업 "확인" — API 트리거 성공/실패와 무관하게 팝업은 닫는다(실패는 next load 로 self-heal).
    // 처리 중에는 이중 실행을 막는다.
    [RelayCommand]
    private async Task ConfirmTempClose()
    {
        // Guards against a second confirm while the first call is still running.
        if (IsTempCloseLoading)
            return;

        IsTempCloseLoading = true;
        try
        {
            await SetManualClosureAsync(closed: true);
            // SetManualClosureAsync catches its own errors, so this line runs and the dialog
            // closes even when the API call fails.
            IsTempCloseDialogOpen = false;
        }
        finally
        {
            IsTempCloseLoading = false;
        }
    }

    [RelayCommand]
    private void CancelTempClose()
    {
        IsTempCloseDialogOpen = false;
    }

    [RelayCommand]
    private void StartKyc()
    {
        StartKycCertification();
    }

    // 주문 접수 재개 API 를 호출하고 최신 상태를 다시 읽는다. 서버가 거부하거나 실패하면 로그만 남긴다.
    private async Task ResumeOrderReceptionAsync()
    {
        try
        {
            var ok = await _storeApi.ResumeOrderReceptionAsync();
            if (!ok)
                AppLogger.Error("OperationStatus", "ResumeOrderReception: 서버가 재개를 거부 (POS_OFFLINE?)");
            // Reload even when the server refused, so the banner shows what the server now
            // reports.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("OperationStatus", "ResumeOrderReception failed: " + ex.Message);
        }
    }

    // 마감/재개 트리거 API 후 최신 상태를 다시 읽는다(실패해도 next load 로 self-heal).
    private async Task SetManualClosureAsync(bool closed)
    {
        try
        {
            await _storeApi.ToggleManualClosureAsync(closed);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("OperationStatus", $"ToggleManualClosure({closed}) failed: {ex.Message}");
        }
    }

    // KYC 인증은 비즈니스 사이트의 매장 프로필 페이지에서 한다. 운영 시간 링크처럼 브라우저로 연다.
    private void StartKycCertification()
    {
        var url = $"{AppConfig.ValnovexBusinessBaseUrl}/profile/{_businessAccountId}";
        try
        {
            BrowserLauncher.OpenUrl(url, false);
        }
        catch (Exception ex)
        {
            AppLogger.Error("OperationStatus", "StartKycCertification failed: " + ex.Message);
        }
    }
}
