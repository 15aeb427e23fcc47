/*
 * Keeps the app's user settings in memory with defaults, and reads and writes each setting in
 * LocalStorageService under its own string key. LoadAsync replaces the defaults with stored
 * values. Each Save method persists a single setting. Printer slots are pushed to
 * PrinterDiagnostics after both load and save. The two Record methods update memory at once and
 * save in the background, logging failures. ShowPip raises ShowPipChanged only on a real change.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using welretec.Models;

namespace welretec.Services;

public class AppSettingsService
{
    /// <summary>
    /// 프린터 슬롯 개수 — 슬롯마다 하나의 [PrinterSettings] 를 유지한다.
    /// </summary>
    public const int PrinterSlotCount = 4;

    /// <summary>
    /// Starts with four default slots, one for each PrinterSlotCount slot, so indexing works before
    /// LoadAsync runs.
    /// </summary>
    public List<PrinterSettings> PrinterSettings { get; private set; } = new()
    {
        new(),
        new(),
        new(),
        new(),
    };

    /// <summary>"주문음량" 기본값(medium).</summary>
    public string AudioVolume { get; set; } = "medium";

    /// <summary>
    /// "준비 시간 표시 방식" — true=제안조리시간을 기본값으로, false=지난 수락 시간.
    /// </summary>
    public bool UseServerSuggestedPrepTime { get; set; } = true;

    /// <summary>
    /// Backing field so the setter can compare values and notify only when the value changes.
    /// </summary>
    private bool _showPip = true;

    private readonly LocalStorageService _storage;

    public bool AutoAcceptOrdersEnabled { get; set; }

    /// <summary>
    /// Holds a yyyy-MM-dd string in Korea time, compared as text with TodayKst.
    /// </summary>
    public string? SuggestBubbleAcceptedDateKst { get; set; }

    public int? LastAcceptedPrepMinutes { get; set; }

    public bool ShowPip
    {
        get => _showPip;
        set
        {
            // An unchanged value returns early, so loading a stored value equal to the current one
            // raises no event.
            if (_showPip == value)
                return;
            _showPip = value;
            ShowPipChanged?.Invoke(value);
        }
    }

    public event Action<bool>? ShowPipChanged;

    public AppSettingsService(LocalStorageService? storage = null)
    {
        _storage = storage ?? new LocalStorageService();
    }

    public async Task LoadAsync()
    {
        var settings = await _storage.LoadAsync<List<PrinterSettings>>("printer_settings");
        // A null or empty stored list keeps the defaults. A shorter list is padded: a stored list
        // of 2 gets 2 new slots. A list longer than four is kept as is.
        if (settings is { Count: > 0 })
        {
            PrinterSettings = settings;
            while (PrinterSettings.Count < PrinterSlotCount)
                PrinterSettings.Add(new PrinterSettings());
        }

        // 복원된(또는 기본) 슬롯별 설정을 진단 서비스에 동기화한다.
        Services.Diagnostics.PrinterDiagnostics.UpdateFromSettings(PrinterSettings);

        var volume = await _storage.LoadAsync<string>("audio_volume");
        if (!string.IsNullOrEmpty(volume))
            AudioVolume = volume;

        var suggestBubbleAcceptedDate = await _storage.LoadAsync<string>(
            "suggest_bubble_accepted_date");
        // Assigned without a check. Saving writes "" for null, and an empty value never equals
        // TodayKst, so the bubble is then not suppressed.
        SuggestBubbleAcceptedDateKst = suggestBubbleAcceptedDate;

        var useServerSuggestedPrepTime = await _storage.LoadAsync<bool?>(
            "use_server_suggested_prep_time");
        if (useServerSuggestedPrepTime.HasValue)
            UseServerSuggestedPrepTime = useServerSuggestedPrepTime.Value;

        LastAcceptedPrepMinutes = await _storage.LoadAsync<int?>(
            "last_accepted_prep_minutes");

        var showPip = await _storage.LoadAsync<bool?>("show_pip");
        // Goes through the ShowPip setter, so subscribers are notified when the stored value
        // differs from the current one.
        if (showPip.HasValue)
            ShowPip = showPip.Value;

        // 더 이상 쓰지 않는 last_prep_time 키는 정리만 한다.
        _storage.Remove("last_prep_time");
    }

    public async Task SavePrinterSettingsAsync()
    {
        await _storage.SaveAsync("printer_settings", PrinterSettings);
        Services.Diagnostics.PrinterDiagnostics.UpdateFromSettings(PrinterSettings);
    }

    public async Task SaveAudioVolumeAsync()
    {
        await _storage.SaveAsync("audio_volume", AudioVolume);
    }

    public async Task SaveSuggestBubbleAcceptedDateAsync()
    {
        await _storage.SaveAsync("suggest_bubble_accepted_date", SuggestBubbleAcceptedDateKst ?? "");
    }

    public async Task SaveUseServerSuggestedPrepTimeAsync()
    {
        await _storage.SaveAsync("use_server_suggested_prep_time", UseServerSuggestedPrepTime);
    }

    public async Task SaveShowPipAsync()
    {
        await _storage.SaveAsync("show_pip", ShowPip);
    }

    public async Task SaveLastAcceptedPrepMinutesAsync()
    {
        await _storage.SaveAsync("last_accepted_prep_minutes", LastAcceptedPrepMinutes);
    }

    /// <summary>
    /// 팝업 기본 준비시간:
    ///   UseServer  → 제안조리시간, 없으면 15분
    ///   LastAccept → 지난번 수락 시간, 없으면 15분
    /// </summary>
    public int ResolveDefaultPrepMinutes(int? suggestedMinutes)
    {
        // Example: with UseServerSuggestedPrepTime true and no suggestion, the result is
        // Order.DefaultPrepMinutes. With it false and 20 last accepted, the result is 20.
        if (UseServerSuggestedPrepTime)
            return suggestedMinutes ?? Order.DefaultPrepMinutes;
        return LastAcceptedPrepMinutes ?? Order.DefaultPrepMinutes;
    }

    /// <summary>
    /// 마지막 수락 준비시간을 기억하고 백그라운드에서 로컬에 저장한다.
    /// </summary>
    public void RecordAcceptedPrepMinutes(int minutes)
    {
        // Set in memory first, so ResolveDefaultPrepMinutes sees the value right away. The save is
        // fire-and-forget, and only its message is logged.
        LastAcceptedPrepMinutes = minutes;
        _ = Task.Run(async () =>
        {
            try { await SaveLastAcceptedPrepMinutesAsync().ConfigureAwait(false); }
            catch (System.Exception ex) { AppLogger.Error("AppSettings", "마지막 수락 조리시간 저장 실패: " + ex.Message); }
        });
    }

    /// <summary>1일 1회(KST) 말풍선 억제.</summary>
    public bool IsSuggestBubbleSuppressedToday()
    {
        // True only when the stored date string exactly equals today's date in Korea time.
        return SuggestBubbleAcceptedDateKst == TodayKst();
    }

    /// <summary>수락 경로로 닿는 말풍선 1일 1회 억제 저장.</summary>
    public void RecordSuggestBubbleAcceptedToday()
    {
        SuggestBubbleAcceptedDateKst = TodayKst();
        _ = Task.Run(async () =>
        {
            try { await SaveSuggestBubbleAcceptedDateAsync().ConfigureAwait(false); }
            catch (System.Exception ex) { AppLogger.Error("AppSettings", "말풍선 수락일 저장 실패: " + ex.Message); }
        });
    }

    // Asia/Seoul 기준 오늘 날짜, YYYY-MM-DD.
    public static string TodayKst()
    {
        try
        {
            // Windows uses its own time zone id, while other platforms use the IANA id.
            var tz = System.OperatingSystem.IsWindows()
                ? System.TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time")
                : System.TimeZoneInfo.FindSystemTimeZoneById("Asia/Seoul");
            // Converting from UtcNow makes the date independent of the machine's time zone.
            var now = System.TimeZoneInfo.ConvertTime(System.DateTime.UtcNow, tz);
            return now.ToString("yyyy-MM-dd");
        }
        catch (System.Exception)
        {
            // If the zone lookup fails, the machine's local date is used instead, which can differ
            // from the Korea date around midnight.
            return System.DateTime.Now.ToString("yyyy-MM-dd");
        }
    }
}
