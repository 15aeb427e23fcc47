using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using welretec.Models;
using welretec.Services;
using welretec.Services.Api;
using welretec.Services.Printer;
using welretec.Views.Settings;

namespace welretec.ViewModels.Settings;

/// <summary>
/// 설정 화면 — "printer" 탭(프린터 슬롯 4개: 이름, 켜기/끄기, 테스트 출력, 설정도우미)과
/// "alert" 탭(주문 알림 음량, 준비 시간 기본값, PIP, 주문 자동 수락).
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    private const string LogTag = "Settings";
    private const string PrinterTab = "printer";
    private const string AlertTab = "alert";

    private readonly AppSettingsService _appSettings;
    private readonly PrinterService _printerService;
    private readonly IStoreApiService _storeApi;
    private readonly Func<PrinterWizardViewModel, Task<PrinterWizardResult?>> _showPrinterWizard;
    private readonly Action? _goBack;
    private readonly INetworkPrinterScanner? _networkScanner;

    /// <param name="tab">처음 보여 줄 탭 — "alert" 가 아니면 프린터 탭.</param>
    /// <param name="storeApi">자동 수락 설정 API. 없으면 계정으로 만든다.</param>
    /// <param name="showPrinterWizard">설정도우미를 모달로 띄우고 결과를 돌려준다. 없으면 PrinterWizardWindow 를 메인 창 위에 띄운다.</param>
    /// <param name="goBack">뒤로가기(홈으로) — 호출부가 넘긴다. 없으면 뒤로가기는 아무것도 하지 않는다.</param>
    /// <param name="networkScanner">설정도우미의 네트워크 프린터 검색. 없으면 검색하지 않는다.</param>
    public SettingsViewModel(
        NavigationService navigation,
        AccountInfo accountInfo,
        AppSettingsService? appSettings = null,
        PrinterService? printerService = null,
        string? tab = null,
        IStoreApiService? storeApi = null,
        Func<PrinterWizardViewModel, Task<PrinterWizardResult?>>? showPrinterWizard = null,
        Action? goBack = null,
        INetworkPrinterScanner? networkScanner = null)
    {
        _appSettings = appSettings ?? new AppSettingsService();
        _printerService = printerService ?? new PrinterService(_appSettings);
        _storeApi = storeApi ?? new StoreApiService(new ApiClient(accountInfo));
        _showPrinterWizard = showPrinterWizard ?? ShowPrinterWizardWindowAsync;
        _goBack = goBack;
        _networkScanner = networkScanner;
        _selectedTab = tab == AlertTab ? AlertTab : PrinterTab;
        for (int i = 0; i < AppSettingsService.PrinterSlotCount; i++)
            Printers.Add(new PrinterSlotItem(i, _appSettings.PrinterSettings[i]));
    }

    // === 탭 ===
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPrinterTab), nameof(IsAlertTab))]
    private string _selectedTab;

    public bool IsPrinterTab => SelectedTab == PrinterTab;
    public bool IsAlertTab => SelectedTab == AlertTab;

    [RelayCommand] private void SelectTab(string tab) => SelectedTab = tab;

    [RelayCommand] private void GoBack() => _goBack?.Invoke();

    // === 안내 문구(3초 뒤 사라짐) ===
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _statusIsError;

    /// <summary>3초 뒤 같은 문구일 때만 지운다 — 새 문구를 옛 타이머가 지우지 않도록.</summary>
    private async void ShowStatus(string message, bool isError = false)
    {
        StatusMessage = message;
        StatusIsError = isError;
        await Task.Delay(3000);
        if (StatusMessage == message) StatusMessage = null;
    }

    // === 프린터 탭 ===
    public ObservableCollection<PrinterSlotItem> Printers { get; } = new();

    /// <summary>슬롯의 설정도우미를 띄우고, 완료 결과를 그 슬롯에 적어 저장한다. 닫기·직접 설정은 아무것도 바꾸지 않는다.</summary>
    [RelayCommand]
    private async Task OpenPrinterWizardAsync(PrinterSlotItem slot)
    {
        PrinterSettings settings = _appSettings.PrinterSettings[slot.Index];
        // 다른 슬롯이 쓰는 프린터는 설정도우미에서 흐리게 보이고 고를 수 없다.
        var occupied = new Dictionary<string, string>();
        for (int i = 0; i < AppSettingsService.PrinterSlotCount; i++)
        {
            string name = _appSettings.PrinterSettings[i].Name;
            if (i != slot.Index && !string.IsNullOrWhiteSpace(name)) occupied.TryAdd(name, $"{i + 1}번 프린터");
        }
        var wizard = new PrinterWizardViewModel(slot.Index, _printerService, occupied, null, _networkScanner, settings.PaperWidthMm);
        PrinterWizardResult? result = await _showPrinterWizard(wizard);
        if (result == null) return;

        settings.Name = result.PortName;
        // 결과에는 연결 방식이 없어 이름으로 다시 판단한다.
        settings.Type = PrinterTransportFactory.InferType(result.PortName);
        settings.BaudRate = result.BaudRate;
        settings.ActiveOrderFormPrint = result.OrderFormEnabled;
        settings.CountOrderFormPrint = result.OrderFormCount;
        settings.ActiveReceiptPrint = result.ReceiptEnabled;
        settings.CountReceiptPrint = result.ReceiptCount;
        settings.ActiveIngredientPrint = result.IngredientEnabled;
        settings.PaperWidthMm = result.PaperWidthMm;
        settings.UserConfirmedPrinting = result.UserConfirmedPrinting;
        settings.Active = true;
        await _appSettings.SavePrinterSettingsAsync();
        slot.Load(settings);
        AppLogger.Info(LogTag, $"{slot.Title} 설정 저장 — type={settings.Type}, name={settings.Name}, baud={settings.BaudRate}");
        ShowStatus($"{slot.Title} 설정을 저장했어요.");
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(PrinterSlotItem slot)
    {
        PrinterSettings settings = _appSettings.PrinterSettings[slot.Index];
        settings.Active = !settings.Active;
        await _appSettings.SavePrinterSettingsAsync();
        slot.Load(settings);
    }

    /// <summary>슬롯에 테스트 출력을 보내고 결과를 한 줄로 알린다.</summary>
    [RelayCommand]
    private async Task TestPrintAsync(PrinterSlotItem slot)
    {
        PrinterSettings settings = _appSettings.PrinterSettings[slot.Index];
        PrintSlotResult result = await _printerService.PrintTestAsync(settings, default, "settings");
        ShowStatus(TestPrintToast(slot.Index, settings, result), !result.Success);
    }

    /// <summary>테스트 출력 결과의 토스트 한 줄 — 실패는 원인별 안내(포트 선점, 네트워크, Windows 미설치).</summary>
    private static string TestPrintToast(int index, PrinterSettings slot, PrintSlotResult result)
    {
        if (result.Success)
        {
            // 가상 포트는 보내기가 성공해도 프린터로 나가지 않는다.
            if (PrinterTransportFactory.IsSerial(slot)
                && ComPortNames.PeekFriendlyNames().TryGetValue(slot.Name, out var friendlyName)
                && VirtualComPortDetector.IsVirtual(friendlyName))
                return NetworkPrinterGuide.VirtualPortNoOutputToast(index, slot.Name);
            return $"프린터 {index + 1}: 테스트 출력을 보냈어요.";
        }
        if (result.IsPortBusy) return SerialPortBusyGuide.ToastMessage(index, slot.Name);
        if (PrinterTransportFactory.IsNetwork(slot))
        {
            if (NetworkPrinterGuide.IsWriteStall(result.Error)) return NetworkPrinterGuide.WriteStallToast(index, slot.Name);
            if (NetworkPrinterGuide.IsProtocolRejected(result.Error)) return NetworkPrinterGuide.ProtocolRejectedToast(index, slot.Name);
            return NetworkPrinterGuide.ToastMessage(index, slot.Name,
                NetworkPrinterScanner.LocalIPv4().Select(h => (h.Address, h.Mask)));
        }
        string message = $"프린터 {index + 1}: 테스트 출력 실패 — {result.Error}";
        if (PrinterSpoolerPresence.IsMissing(slot.Type, slot.Name))
            message += " " + PrinterSpoolerPresence.NotInstalledShortMessage;
        return message;
    }

    /// <summary>설정도우미 창을 메인 창 위에 모달로 띄운다. 메인 창이 없으면 띄우지 않는다.</summary>
    private static async Task<PrinterWizardResult?> ShowPrinterWizardWindowAsync(PrinterWizardViewModel wizard)
    {
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner == null) return null;
        var window = new PrinterWizardWindow { DataContext = wizard };
        return await window.ShowDialog<PrinterWizardResult?>(owner);
    }

    // === 알림·주문 탭 ===
    /// <summary>주문 알림 음량 — "low" / "medium" / "high".</summary>
    public bool IsVolumeLow => _appSettings.AudioVolume == "low";
    public bool IsVolumeMedium => _appSettings.AudioVolume == "medium";
    public bool IsVolumeHigh => _appSettings.AudioVolume == "high";

    /// <summary>true 면 주문 팝업의 준비 시간 기본값이 서버 제안 조리시간, false 면 지난번 수락 시간.</summary>
    public bool UseServerSuggestedPrepTime => _appSettings.UseServerSuggestedPrepTime;
    public bool ShowPip => _appSettings.ShowPip;
    public bool AutoAcceptOrdersEnabled => _appSettings.AutoAcceptOrdersEnabled;

    [RelayCommand]
    private async Task SetAudioVolumeAsync(string level)
    {
        _appSettings.AudioVolume = level;
        OnPropertyChanged(nameof(IsVolumeLow));
        OnPropertyChanged(nameof(IsVolumeMedium));
        OnPropertyChanged(nameof(IsVolumeHigh));
        await _appSettings.SaveAudioVolumeAsync();
    }

    [RelayCommand]
    private async Task ToggleUseServerSuggestedPrepTimeAsync()
    {
        _appSettings.UseServerSuggestedPrepTime = !_appSettings.UseServerSuggestedPrepTime;
        OnPropertyChanged(nameof(UseServerSuggestedPrepTime));
        await _appSettings.SaveUseServerSuggestedPrepTimeAsync();
    }

    [RelayCommand]
    private async Task ToggleShowPipAsync()
    {
        // 설정 서비스가 ShowPipChanged 로 PIP 창에 바로 알린다.
        _appSettings.ShowPip = !_appSettings.ShowPip;
        OnPropertyChanged(nameof(ShowPip));
        await _appSettings.SaveShowPipAsync();
    }

    /// <summary>주문 자동 수락 켜기/끄기. 켤 때는 테스트 출력을 확인한 프린터 하나가 열려야 서버에 요청한다.</summary>
    [RelayCommand]
    private async Task ToggleAutoAcceptAsync()
    {
        bool enable = !_appSettings.AutoAcceptOrdersEnabled;
        if (enable && !await _printerService.IsAnyActivePrinterReachableAsync())
        {
            ShowStatus("자동 수락을 켜려면 테스트 출력을 마친 프린터가 연결돼 있어야 해요. 프린트 탭에서 설정도우미로 프린터를 설정해주세요.", true);
            return;
        }
        try
        {
            await _storeApi.SetAutoAcceptOrdersAsync(enable);
        }
        catch (Exception ex)
        {
            AppLogger.Error(LogTag, $"자동 수락 변경 실패: {ex.Message}");
            ShowStatus("자동 수락 설정을 바꾸지 못했어요. 잠시 뒤 다시 시도해주세요.", true);
            return;
        }
        _appSettings.AutoAcceptOrdersEnabled = enable;
        OnPropertyChanged(nameof(AutoAcceptOrdersEnabled));
        AppLogger.Info(LogTag, $"자동 수락 {(enable ? "켬" : "끔")}");
        ShowStatus(enable ? "주문 자동 수락을 켰어요." : "주문 자동 수락을 껐어요.");
    }
}
