using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using welretec.Services;
using welretec.Services.Update;

namespace welretec.ViewModels.Update;

/// <summary>
/// 업데이트 상태 표시 + "지금 재시작하여 적용" 커맨드.
/// 채번기 MainWindowViewModel의 UpdateLevel/ApplyUpdateMandatoryCommand를 이관.
/// Recommended는 배너만 숨기고 설정 버튼/서비스는 유지 (사용자가 언제든 설치 가능).
/// </summary>
public partial class AppUpdateViewModel : ObservableObject
{
    private readonly UpdateService _updateService;

    /// <summary>추천 배너를 닫았는지 여부. 밖에서 읽는 SoT는 <see cref="IsRecommended"/>.</summary>
    private bool _recommendedDismissed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMandatory))]
    [NotifyPropertyChangedFor(nameof(IsRecommended))]
    [NotifyPropertyChangedFor(nameof(IsUpdateRequired))]
    private UpdateLevel _level = UpdateLevel.None;

    public bool IsMandatory => Level == UpdateLevel.Mandatory;
    /// <summary>
    /// While dismissed, Level stays Recommended and only this flag goes false, so IsMandatory is
    /// unaffected.
    /// </summary>
    public bool IsRecommended => Level == UpdateLevel.Recommended && !_recommendedDismissed;

    /// <summary>홈의 "업데이트 필요" 배너: 필수이거나 추천(닫지 않은) 업데이트가 있을 때.</summary>
    public bool IsUpdateRequired => IsMandatory || IsRecommended;

    /// <summary>홈 배너가 "업데이트 필요" 대신 진행 상태 문구를 보이는 동안.</summary>
    public bool IsInProgress => IsApplying || HasRestartStatusMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInProgress))]
    private bool _isApplying;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRestartStatusMessage))]
    [NotifyPropertyChangedFor(nameof(RestartStatusShortMessage))]
    [NotifyPropertyChangedFor(nameof(RestartStatusTooltip))]
    [NotifyPropertyChangedFor(nameof(IsInProgress))]
    private string _restartStatusMessage = "";

    // "다시 눌러주세요" 선택지 대신 내부에서 자동 재시도하는 제한. HandleStagedAsync가 ~100ms마다
    // 폴링하는 점을 고려해 BusyRetryDelay를 두어 시간으로 상한을 보장한다(회귀 테스트가 어느
    // 환경에서든 유한 시간에 끝나도록). 살아 있는 작업이 확언하지 않으니 "건너뜀"으로만 기록한다.
    internal static readonly TimeSpan DefaultBusyRetryDelay = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// This limits the retries after the first call. With the default 500 ms delay, that is 21
    /// calls and 20 waits, about 10 s of waiting in all.
    /// </summary>
    internal const int BusyRetryLimit = 20;

    private readonly TimeSpan _busyRetryDelay;

    // 문구가 버튼 아래 한 줄에 들어오도록 짧고 쉬운 한국어. 의미가 다른 결과(이미 준비됨/새 버전을
    // 못 찾음)는 서로 다른 문구로 보여 사용자가 진짜 상황을 알게 한다.
    public const string DeferredMessage = "업데이트를 받아 두었어요. POS 를 껐다 켜면 새 버전으로 시작돼요.";
    /// <summary>
    /// The short-label switch matches these exact texts. Any other message text is shown
    /// unshortened.
    /// </summary>
    public const string BusyMessage = "업데이트 확인이 진행 중이에요. 잠시 후 다시 눌러주세요.";
    public const string FailedMessage = "업데이트를 시작하지 못했어요. 인터넷 연결을 확인한 뒤 다시 눌러주세요.";
    public const string NoUpdateMessage = "업데이트 서버에서 새 버전을 찾지 못했어요. 잠시 후 다시 눌러주세요.";
    public const string NotInstalledMessage = "이 실행 방식(개발 빌드)은 자동 업데이트를 지원하지 않아요.";

    /// <summary>버튼 아래 한 줄에 들어가는 짧은 문구. 긴 문구는 버튼 너비를 밀어 내기에 축약한다.</summary>
    public string RestartStatusShortMessage => RestartStatusMessage switch
    {
        DeferredMessage => "껐다 켜면 적용돼요",
        BusyMessage => "잠시 후 다시 눌러주세요",
        FailedMessage => "인터넷 확인 후 다시",
        NoUpdateMessage => "새 버전을 못 찾았어요",
        NotInstalledMessage => "자동 업데이트 미지원",
        _ => RestartStatusMessage,
    };

    /// <summary>
    /// An empty message hides the status line and makes the tooltip null.
    /// </summary>
    public bool HasRestartStatusMessage => RestartStatusMessage.Length > 0;

    /// <summary>전체 문구는 툴팁으로 보여 준다. 한 줄 라벨에서 잘려도 전문을 읽을 수 있다.</summary>
    public string? RestartStatusTooltip => HasRestartStatusMessage ? RestartStatusMessage : null;

    /// <summary>
    /// With no delay argument, retries wait DefaultBusyRetryDelay. Tests can pass a shorter delay
    /// to finish quickly.
    /// </summary>
    public AppUpdateViewModel(UpdateService updateService, TimeSpan? busyRetryDelay = null)
    {
        _updateService = updateService;
        _busyRetryDelay = busyRetryDelay ?? DefaultBusyRetryDelay;
        // Through this handler, the service keeps the view model reachable for as long as the
        // service lives.
        _updateService.OnLevelChanged += OnServiceLevelChanged;
    }

    // MainWindow DataContext = MainWindowViewModel.
    // ServiceLocator.AppUpdate가 이 생성자로 만들며, UpdateService 없는 호출 방어로 내부 인스턴스를 만든다.
    public AppUpdateViewModel() : this(new UpdateService())
    {
    }

    // Velopack 훅/백그라운드 스레드에서 Level이 바뀔 수 있으니 UI 스레드로 마샬링한다.
    private void OnServiceLevelChanged(UpdateLevel level) =>
        Dispatcher.UIThread.Post(() => SetLevel(level));

    // 테스트가 Dispatcher 없이 Level/IsRecommended/IsMandatory 계약을 검증하도록 진입점을 공개한다.
    internal void SetLevelForTests(UpdateLevel level) => SetLevel(level);

    private void SetLevel(UpdateLevel level)
    {
        // 새 Recommended가 들어오면 배너는 다시 보여 줘야 하니 닫힘 상태를 푼다.
        if (level == UpdateLevel.Recommended)
            _recommendedDismissed = false;
        // 결과 문구는 한 번 표시되면 유지한다. 혼잡/백그라운드 갱신이 끼어들어도 지워지지 않도록
        // 실제 업데이트 시도가 진행 중일 때만 비운다.
        if (!IsApplying)
            RestartStatusMessage = "";
        // Level is assigned after the dismissal reset, so its IsRecommended notification already
        // sees the cleared flag.
        Level = level;
        // Level 변경의 IsRecommended 알림만으로는 배너 바인딩이 안 걸릴 수 있어 명시 통지.
        OnPropertyChanged(nameof(IsRecommended));
        OnPropertyChanged(nameof(IsUpdateRequired));
    }

    /// <summary>추천 배너의 [닫기]. 닫은 동안 IsRecommended=false, 설정 버튼/서비스 등록은 유지.</summary>
    [RelayCommand]
    private void DismissRecommended()
    {
        // Dismissal lasts only until SetLevel receives Recommended again.
        _recommendedDismissed = true;
        OnPropertyChanged(nameof(IsRecommended));
        OnPropertyChanged(nameof(IsUpdateRequired));
    }

    /// <summary>업데이트가 발견된 즉시 적용 — 재시작하면 새 버전으로 시작(채번기 확인창 없이 단순화).</summary>
    [RelayCommand]
    private async Task RestartAsync()
    {
        // 이미 적용을 시도하는 중이면 중복 실행하지 않는다.
        if (IsApplying)
            return;

        IsApplying = true;
        // The previous result is cleared at once. While IsApplying is true, SetLevel leaves the
        // message alone.
        RestartStatusMessage = "";
        // Starts as Busy so that finally still has a value to report when the retry limit ends the
        // attempt.
        var outcome = UpdateCycleOutcome.Busy;
        try
        {
            // Busy(다른 확인이 끝나는 중)는 결과가 아니라 다시 시도할 순간이다. "다시 눌러주세요"라는
            // 가짜 선택지 대신 짧은 간격으로 내부에서 재확인한다. 실제 다운로드/재시작이 시작되면 버튼은
            // Busy가 아닌 결과를 돌려주므로, 루프가 다운로드 도중에 확인을 거듭하지는 않는다. 살아 있는
            // 작업이 확언하지 못하면 제한 후 "건너뜀"으로만 기록한다.
            var attempt = 0;
            while (true)
            {
                // allowRestart lets a successful apply restart the process. Only Busy is retried;
                // every other outcome ends the loop.
                outcome = await _updateService.CheckAndApplyAsync(allowRestart: true);
                if (outcome != UpdateCycleOutcome.Busy)
                    break;
                if (attempt >= BusyRetryLimit)
                {
                    AppLogger.Warn("Update", "Restart-to-update skipped: another update check kept running");
                    // Returning here still runs finally, so outcome stays Busy and BusyMessage is
                    // shown.
                    return;
                }
                await Task.Delay(_busyRetryDelay);
                attempt++;
            }
        }
        catch (Exception ex)
        {
            // Fire-and-forget(method.Invoke)에서 throw하면 AppUpdate 호출부에 UnobservedTaskException 시한폭탄이
            // 남는다 — 반드시 최상위에서 삼키고 "실패"로 사용자에게 알린다.
            AppLogger.Error("Update", $"Restart-to-update failed: {ex.Message}");
            outcome = UpdateCycleOutcome.Failed;
        }
        finally
        {
            // IsApplying is reset before the message is set, so the result stays visible until a
            // later level change clears it.
            IsApplying = false;
            RestartStatusMessage = MessageFor(outcome);
        }
    }

    /// <summary>
    /// 업데이트 시도 결과를 사용자에게 보여 줄 문구로 바꾼다.
    /// </summary>
    internal static string MessageFor(UpdateCycleOutcome outcome) => outcome switch
    {
        UpdateCycleOutcome.Deferred => DeferredMessage,
        UpdateCycleOutcome.Busy => BusyMessage,
        UpdateCycleOutcome.NoUpdate or UpdateCycleOutcome.AlreadyHandled => NoUpdateMessage,
        UpdateCycleOutcome.NotInstalled => NotInstalledMessage,
        UpdateCycleOutcome.Failed => FailedMessage,
        _ => DeferredMessage,
    };
}
