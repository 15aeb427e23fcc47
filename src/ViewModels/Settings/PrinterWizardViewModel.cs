/*
 * Runs a five-step setup modal for one printer slot and returns its choices through BuildResult as
 * a PrinterWizardResult. Step 1 checks the connection. Step 2 lists devices: serial ports, Windows
 * spooler queues and driverless USB devices are enumerated after a Task.Yield, and network
 * printers from an injected scanner are appended afterwards; a shared _scanGeneration counter
 * makes stale or cancelled scans discard their output. Step 3 sends a test print through
 * PrinterService.PrintTestAsync and waits for the user to say whether paper came out, stepping
 * serial devices through a baud sweep one answer at a time and retrying a refused RAW network
 * address once per host over LPD/IPP. Steps 4 and 5 edit and summarise the receipt options. Every
 * derived display property is computed, so each change hook raises its dependents by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using welretec.Models;
using welretec.Services;
using welretec.Services.Diagnostics;
using welretec.Services.Printer;

namespace welretec.ViewModels.Settings
{
    /// <summary>
    /// 프린터 설정도우미 — 프린터 1대 슬롯(printer1~3)의 형식·시리얼 포트·전송속도를
    /// 자동 탐지하고 테스트 출력으로 검증·적용하는 5단계 모달의 ViewModel.
    /// 순수 로직만 담당한다: 단계 흐름, 탐지(시리얼
    /// 포트 열거), 테스트 출력 파이프라인, 적용할 설정 결과. 파일 I/O·저장·UI 표시(Window)
    /// 는 호출부(등록 모달 Apply·SettingsPrintersViewModel)의 책임이다.
    /// 4단계 설정(주문서/주문전표/원산지/용지폭)은 ReceiptSettings 가 프린터 단위 공용이라
    /// 슬롯과 무관하게 편집 상태로 들고 있다가 호출부가 프로파일 Receipt 에 병합·저장한다.
    /// </summary>
    public partial class PrinterWizardViewModel : ViewModelBase
    {
        /// <summary>
        /// Used only in the step log line; the IsStepN and StepNReached properties hardcode steps 1
        /// to 5, so changing this constant alone does not add a step.
        /// </summary>
        public const int TotalSteps = 5;
        private const string LogTag = "PrinterWizard";

        /// <summary>
        /// Zero-based slot index; every user-facing label adds one, so slot 0 shows as "1번".
        /// </summary>
        private readonly int _slotIndex;
        private readonly PrinterService? _printerService;
        /// <summary>
        /// Keys are device Name strings already used by other slots (COM port, queue name, network
        /// address text or raw USB id); values are the slot labels shown to the user. A null
        /// argument becomes an empty dictionary, so lookups never have to check for null.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _occupiedPrinters;
        /// <summary>
        /// When null, ScanAllDevices falls back to WindowsPrinterEnumerator.EnumerateLocal; the
        /// same delegate is passed to PrinterSpoolerPresence.IsMissing in the failure guides.
        /// </summary>
        private readonly Func<List<DiscoveredPrinter>>? _enumeratePrinters;
        /// <summary>
        /// A null scanner turns off network discovery: AppendNetworkDevicesAsync returns before
        /// IsNetworkScanning is ever set.
        /// </summary>
        private readonly INetworkPrinterScanner? _networkScanner;
        private readonly Func<IReadOnlyList<DiscoveredUsbPrintDevice>> _enumerateUsbDevices;
        /// <summary>
        /// Bumped by every ScanDevicesAsync call and by CancelNetworkScan; each async continuation
        /// compares it with the value it captured and drops its results and flag updates when they
        /// differ.
        /// </summary>
        private int _scanGeneration;
        /// <summary>
        /// Belongs to the running network scan. Only the scan that created it clears the field
        /// (ReferenceEquals check), so an older scan finishing late cannot null a newer scan's
        /// source.
        /// </summary>
        private CancellationTokenSource? _networkScanCts;
        /// <summary>
        /// Probes a host for an open LPD or IPP port; it is injectable, and the static
        /// NetworkPrinterScanner detector is the default.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<NetworkPrinterProtocol?>> _detectFallbackProtocol;
        /// <summary>
        /// Host of the last protocol fallback attempt. It bounds the recursive RunTestPrintAsync
        /// call to one extra try per host; only one host is remembered at a time.
        /// </summary>
        private string? _protocolSwitchTriedFor;

        public PrinterWizardViewModel(
            int slotIndex,
            PrinterService? printerService,
            IReadOnlyDictionary<string, string>? occupiedPrinters = null,
            Func<List<DiscoveredPrinter>>? enumeratePrinters = null,
            INetworkPrinterScanner? networkScanner = null,
            int paperWidthMm = 80,
            Func<IReadOnlyList<DiscoveredUsbPrintDevice>>? enumerateUsbDevices = null,
            Func<string, CancellationToken, Task<NetworkPrinterProtocol?>>? detectFallbackProtocol = null)
        {
            _slotIndex = slotIndex;
            // Normalised straight into the backing field, so OnPaperWidthMmChanged does not run
            // during construction.
            _paperWidthMm = PaperWidth.Normalize(paperWidthMm);
            _enumerateUsbDevices = enumerateUsbDevices ?? UsbPrintDeviceEnumerator.Enumerate;
            _printerService = printerService;
            _occupiedPrinters = occupiedPrinters ?? new Dictionary<string, string>();
            _enumeratePrinters = enumeratePrinters;
            _networkScanner = networkScanner;
            // Default detector is used unless a test or caller supplies its own.
            _detectFallbackProtocol = detectFallbackProtocol ?? NetworkPrinterScanner.DetectFallbackProtocolAsync;
            AppLogger.Info(LogTag, $"설정도우미 시작 — {slotIndex + 1}번 프린터 슬롯");
        }

        /// <summary>
        /// Slot 0 with no PrinterService, so RunTestPrintAsync stops at its guard and shows the
        /// "프린터가 선택되지 않았어요" error.
        /// </summary>
        public PrinterWizardViewModel() : this(0, null) { }

        public string Title => $"{_slotIndex + 1}번 프린터 설정";
        public string PrinterLabel => $"{_slotIndex + 1}번 프린터";

        /// <summary>IP 확인 안내 — 프린터 자체 테스트 용지로 IP 를 확인하는 방법.</summary>
        public const string IpHelpSelfTestText = "프린터 전원을 끈 다음, 용지 나오는 버튼(FEED)을 누른 채로 전원을 켜주세요. 2~3초 뒤 손을 떼면 프린터 정보가 적힌 용지가 나와요. 'IP Address' 줄에 적힌 값이 프린터의 IP 예요.";
        /// <summary>IP 확인 안내 — 이미 이 프린터를 쓰는 다른 프로그램의 설정에서 IP 를 읽어 오는 방법.</summary>
        public const string IpHelpOtherPosText = "이 프린터로 이미 영수증이 나오는 프로그램이 있다면, 그 프로그램의 프린터 설정에 적힌 IP 주소를 그대로 입력하면 돼요.";
        /// <summary>
        /// IpHelpToggleText is computed from this flag and is not raised by the generated setter,
        /// so ToggleIpHelp raises it explicitly; setting IsIpHelpOpen anywhere else would leave the
        /// button text stale.
        /// </summary>
        [ObservableProperty] private bool _isIpHelpOpen;
        public string IpHelpToggleText => IsIpHelpOpen ? "닫기" : "IP 주소 확인 방법";
        [RelayCommand] private void ToggleIpHelp() { IsIpHelpOpen = !IsIpHelpOpen; OnPropertyChanged(nameof(IpHelpToggleText)); }
        /// <summary>
        /// Same pattern as the IP help: the toggle command raises BluetoothHelpToggleText itself
        /// after flipping the flag.
        /// </summary>
        public string BluetoothHelpToggleText => IsBluetoothHelpOpen ? "닫기" : "블루투스 프린터 연결 방법";
        [RelayCommand] private void ToggleBluetoothHelp() { IsBluetoothHelpOpen = !IsBluetoothHelpOpen; OnPropertyChanged(nameof(BluetoothHelpToggleText)); }
        [ObservableProperty] private bool _isBluetoothHelpOpen;
        /// <summary>출력 요약의 "용지 폭" 표기.</summary>
        public string SummaryPaperWidth => $"{PaperWidthMm}mm";

        /// <summary>
        /// Bumping the generation first makes any in-flight local scan and network append skip
        /// their flag and list updates; only IsNetworkScanning is reset here, and IsScanning is
        /// left as it is.
        /// </summary>
        public void CancelNetworkScan()
        {
            _scanGeneration++;
            // The token source may already have been disposed by AppendNetworkDevicesAsync's
            // finally block, so the exception from Cancel is swallowed.
            try { _networkScanCts?.Cancel(); } catch { /* 이미 해제됨 */ }
            IsNetworkScanning = false;
        }

        // === 단계 전환 (Step 1~5) ===
        [ObservableProperty] private int _currentStep = 1;
        /// <summary>
        /// Set by RequestManualSetup when the user leaves after step 1, and cleared by the confirm
        /// and cancel commands.
        /// </summary>
        [ObservableProperty] private bool _showExitConfirm;

        /// <summary>
        /// Computed from CurrentStep and raised in OnCurrentStepChanged; exactly one is true while
        /// CurrentStep stays within 1 to 5.
        /// </summary>
        public bool IsStep1 => CurrentStep == 1;
        public bool IsStep2 => CurrentStep == 2;
        public bool IsStep3 => CurrentStep == 3;
        public bool IsStep4 => CurrentStep == 4;
        public bool IsStep5 => CurrentStep == 5;

        /// <summary>
        /// Uses &gt;= so the progress indicator keeps earlier steps marked; for example, at step 3
        /// the first three are true and the last two false.
        /// </summary>
        public bool Step1Reached => CurrentStep >= 1;
        public bool Step2Reached => CurrentStep >= 2;
        public bool Step3Reached => CurrentStep >= 3;
        public bool Step4Reached => CurrentStep >= 4;
        public bool Step5Reached => CurrentStep >= 5;

        /// <summary>
        /// Runs only when CurrentStep actually changes value, and it must list every property
        /// derived from it, or the view keeps showing the old step.
        /// </summary>
        partial void OnCurrentStepChanged(int value)
        {
            OnPropertyChanged(nameof(IsStep1));
            OnPropertyChanged(nameof(IsStep2));
            OnPropertyChanged(nameof(IsStep3));
            OnPropertyChanged(nameof(IsStep4));
            OnPropertyChanged(nameof(IsStep5));
            OnPropertyChanged(nameof(Step1Reached));
            OnPropertyChanged(nameof(Step2Reached));
            OnPropertyChanged(nameof(Step3Reached));
            OnPropertyChanged(nameof(Step4Reached));
            OnPropertyChanged(nameof(Step5Reached));
            AppLogger.Info(LogTag, $"step → {value}/{TotalSteps}");
        }

        // === Step 2: 프린터 검색 ===
        [ObservableProperty] private bool _isScanning;
        /// <summary>
        /// Kept separate from IsScanning so the local list can show, with IsScanning false, while
        /// the network scan is still running.
        /// </summary>
        [ObservableProperty] private bool _isNetworkScanning;
        /// <summary>
        /// Cleared and rebuilt by each scan, and also added to by network results, manual address
        /// entry and the retained network selection.
        /// </summary>
        public ObservableCollection<DetectedDevice> Devices { get; } = new ObservableCollection<DetectedDevice>();
        /// <summary>
        /// Not cleared when a new scan empties Devices; ScanDevicesAsync re-adds it only when it is
        /// a network device.
        /// </summary>
        [ObservableProperty] private DetectedDevice? _selectedDevice;

        // 마지막 스캔에서 Windows 프린터 큐로 설치된 네트워크 주소(호스트) → 큐 이름.
        private Dictionary<string, string> _lastSpoolerNameByIp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // 네트워크 스캔은 몇 초 걸리므로 로컬 목록이 먼저 보이고 그 아래에 붙는다.
        public const string NetworkScanningText = "네트워크(랜) 프린터를 찾는 중이에요...";
        /// <summary>
        /// Both are false while IsScanning is true. Because they are computed from Devices.Count,
        /// every code path that changes Devices must raise them itself.
        /// </summary>
        public bool DevicesEmpty => !IsScanning && Devices.Count == 0;
        public bool HasDevices => !IsScanning && Devices.Count > 0;
        /// <summary>
        /// The count includes network entries and a retained manual selection as well as local
        /// devices.
        /// </summary>
        public string DeviceCountText => $"{Devices.Count}개의 프린터가 감지되었어요. 사용할 프린터를 선택해주세요.";
        public bool CanGoFromDeviceSelect => SelectedDevice != null;

        partial void OnIsScanningChanged(bool value)
        {
            OnPropertyChanged(nameof(DevicesEmpty));
            OnPropertyChanged(nameof(HasDevices));
        }

        /// <summary>
        /// Selecting a device adopts its recommended baud, if any, before rebuilding the sweep, so
        /// the sweep is built from that rate; a device without a recommendation keeps the previous
        /// SelectedBaudRate. Both confirmation values are cleared so a confirmed rate never carries
        /// over to another device.
        /// </summary>
        partial void OnSelectedDeviceChanged(DetectedDevice? value)
        {
            OnPropertyChanged(nameof(CanGoFromDeviceSelect));
            OnPropertyChanged(nameof(SummaryDeviceName));
            OnPropertyChanged(nameof(SummaryConnectionType));
            // Must come before ResetBaudConfirmationSequence; for example, a device with a
            // recommended 115200 gets a sweep built from 115200 rather than from the old 9600.
            if (value?.RecommendedBaudRate is int recommended) SelectedBaudRate = recommended;
            _confirmedBaudRate = null;
            _userConfirmedPrinting = false;
            ResetBaudConfirmationSequence();
        }

        /// <summary>직접 입력한 네트워크 프린터 주소와 그 입력 오류 문구. 주소를 고치면 오류 문구를 지운다.</summary>
        [ObservableProperty] private string _manualNetworkAddress = "";
        [ObservableProperty] private string _manualNetworkAddressError = "";
        public bool HasManualNetworkAddressError => ManualNetworkAddressError.Length > 0;

        /// <summary>
        /// Clears the error as soon as the user edits the address; the length check avoids a
        /// redundant change notification.
        /// </summary>
        partial void OnManualNetworkAddressChanged(string value)
        {
            if (ManualNetworkAddressError.Length > 0) ManualNetworkAddressError = "";
        }

        partial void OnManualNetworkAddressErrorChanged(string value) => OnPropertyChanged(nameof(HasManualNetworkAddressError));

        /// <summary>
        /// Starts the scan without awaiting it, so step 2 appears at once; ScanDevicesAsync handles
        /// its own exceptions and its generation checks make a superseded run harmless.
        /// </summary>
        [RelayCommand] private void NextFromConnectionCheck() { CurrentStep = 2; ScanDevicesAsync(); }

        /// <summary>포트·프린터 자동 스캔: (시리얼 포트) + (Windows 프린터 큐) + (드라이버 없는 USB 인쇄 장치)
        /// — Task.Yield 로 스캔 중 상태를 먼저 그린 뒤 열거하고, 최신 스캔 세대의
        /// 결과만 반영한다 — 모달이 닫히거나 다시 검색한 뒤 뒤늦게 끝난 스캔이 컬렉션을 바꾸지 않도록 한다.
        /// 로컬 목록을 반영한 뒤 네트워크 프린터 검색을 이어 붙인다.</summary>
        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task ScanDevicesAsync()
        {
            // The captured generation marks this run; any later scan or CancelNetworkScan makes it
            // stale.
            int generation = ++_scanGeneration;
            // Stops the previous network scan; its finally block sees a changed generation and
            // leaves the flags alone.
            _networkScanCts?.Cancel();
            IsScanning = true;
            IsNetworkScanning = false;
            // The list is emptied before the yield, so the scanning state appears over an empty
            // list.
            Devices.Clear();
            OnPropertyChanged(nameof(DevicesEmpty));
            OnPropertyChanged(nameof(HasDevices));
            // Starts empty so that, if ScanAllDevices throws, the network step still receives a
            // valid list.
            var spooler = new List<DiscoveredPrinter>();
            try
            {
                // The continuation resumes on the captured synchronization context, so the
                // enumeration below still runs on that thread; the yield only lets the scanning
                // state render first.
                await Task.Yield();
                List<DetectedDevice> scanned = ScanAllDevices(out spooler);
                // A newer scan or a cancel since this one started throws these results away.
                if (generation != _scanGeneration) return;
                // Built from this scan's spooler list, so manual entry maps hosts against the
                // queues that were just enumerated.
                _lastSpoolerNameByIp = PrinterDeviceMerge.SpoolerNameByNetworkAddress(spooler);
                foreach (DetectedDevice d in scanned)
                {
                    // The occupancy label is set before insertion so the bound view sees the
                    // disabled state from the start.
                    d.OccupiedBySlotLabel = OccupiedLabelFor(d);
                    Devices.Add(d);
                }
                // 선택된 네트워크 프린터가 로컬 열거에 안 잡혀도 선택 유지.
                DetectedDevice? selected = SelectedDevice;
                // A network selection, typed in or found earlier, does not appear in the local
                // enumerations, so it is added back and marked selected; local selections that
                // disappeared are not re-added.
                if (selected != null && selected.IsNetwork && !Devices.Contains(selected))
                {
                    selected.IsSelected = true;
                    Devices.Add(selected);
                }
                AppLogger.Info(LogTag, scanned.Count == 0
                    ? "프린터 스캔 완료 — 감지된 기기 없음"
                    : $"프린터 스캔 완료 — {scanned.Count}개: {string.Join(", ", scanned.Select(d => $"{d.DisplayName}[{d.Type}, usbSerial={d.IsUsbSerialCandidate.ToString().ToLowerInvariant()}{(d.IsVirtualComPort ? ", virtual" : "")}{(d.IsBluetooth ? ", bluetooth" : "")}]"))}");
            }
            catch (Exception ex)
            {
                // Exceptions from the unguarded USB enumeration arrive here; Devices then stays
                // empty and the network step still runs below.
                AppLogger.Error(LogTag, $"프린터 스캔 실패: {ex.Message}", ex);
            }
            finally
            {
                // 최신 스캔일 때만 스캔 중 상태를 내린다 — 로컬 목록은 네트워크 검색을 기다리지 않고 먼저 보인다.
                if (generation == _scanGeneration)
                {
                    // Only the latest scan clears the flag; DeviceCountText is raised here because
                    // the count is final for the local part.
                    IsScanning = false;
                    OnPropertyChanged(nameof(DevicesEmpty));
                    OnPropertyChanged(nameof(HasDevices));
                    OnPropertyChanged(nameof(DeviceCountText));
                }
            }
            // Runs after the finally block, so the local list is already visible; it repeats the
            // generation check itself.
            await AppendNetworkDevicesAsync(generation, spooler);
        }

        /// <summary>네트워크(랜) 프린터 스캔 결과 추가. Windows 프린터 큐로 이미 설치된 주소와
        /// 목록에 이미 있는 주소는 건너뛴다.</summary>
        private async Task AppendNetworkDevicesAsync(int generation, List<DiscoveredPrinter> spooler)
        {
            // No scanner: nothing is appended and IsNetworkScanning stays false.
            if (_networkScanner == null) return;
            if (generation != _scanGeneration) return;
            // Cancels any network scan still registered before this one takes over the field.
            _networkScanCts?.Cancel();
            // NetworkScanTimeout is 8 seconds; when it expires, the scanner's
            // OperationCanceledException is caught below and the local entries stay.
            var cts = new CancellationTokenSource(NetworkScanTimeout);
            _networkScanCts = cts;
            IsNetworkScanning = true;
            try
            {
                // Results from a superseded scan are thrown away after the await.
                IReadOnlyList<DiscoveredNetworkPrinter> found = await _networkScanner.ScanAsync(cts.Token);
                if (generation != _scanGeneration) return;
                // Addresses already installed as Windows queues appear as "usb" queue entries, so
                // they are skipped to avoid listing the same printer twice.
                HashSet<string> installedAddresses = PrinterDeviceMerge.SpoolerInstalledNetworkAddresses(spooler);
                int added = 0;
                foreach (DiscoveredNetworkPrinter p in found)
                {
                    if (installedAddresses.Contains(p.Address)) continue;
                    // Compares case-insensitively with network entries already listed, such as the
                    // retained selection or a manual entry.
                    if (Devices.Any(d => d.IsNetwork && string.Equals(d.Name, p.Name, StringComparison.OrdinalIgnoreCase))) continue;
                    // The scanner's Name is used as the device address.
                    DetectedDevice device = NetworkDevice(p.Name);
                    device.OccupiedBySlotLabel = OccupiedLabelFor(device);
                    Devices.Add(device);
                    added++;
                }
                if (added > 0)
                    AppLogger.Info(LogTag, $"네트워크 프린터 {added}개 추가: {string.Join(", ", found.Select(p => p.Name))}");
            }
            catch (OperationCanceledException)
            {
                // 시간 초과·사용자가 검색 재시작 — 이미 보인 로컬 항목은 유지한다.
            }
            catch (Exception ex)
            {
                AppLogger.Warn(LogTag, $"네트워크 프린터 스캔 실패: {ex.Message}");
            }
            finally
            {
                // Clears the field only if no newer scan has replaced it.
                if (ReferenceEquals(_networkScanCts, cts)) _networkScanCts = null;
                // Disposed on every exit path; CancelNetworkScan tolerates a later Cancel on it.
                cts.Dispose();
                // Flags and count text are updated only while this is still the latest generation.
                if (generation == _scanGeneration)
                {
                    IsNetworkScanning = false;
                    OnPropertyChanged(nameof(DevicesEmpty));
                    OnPropertyChanged(nameof(HasDevices));
                    OnPropertyChanged(nameof(DeviceCountText));
                }
            }
        }

        /// <summary>
        /// Name holds the address string that later becomes PrinterSettings.Name;
        /// RecommendedBaudRate is null, so selecting it keeps the current SelectedBaudRate.
        /// </summary>
        private static DetectedDevice NetworkDevice(string address) =>
            new DetectedDevice
            {
                Type = "network",
                Name = address,
                // 주소를 해석할 수 있으면 프로토콜을 담은 표시 이름을, 아니면 주소 그대로를 보여 준다.
                DisplayName = NetworkPrinterAddress.TryParse(address, true, out NetworkPrinterAddress parsed)
                    ? NetworkPrinterScanner.DisplayNameFor(parsed)
                    : address + " (네트워크 프린터)",
                RecommendedBaudRate = null
            };

        /// <summary>사용자가 직접 입력한 네트워크 주소를 검증해 목록에 더하고 선택한다. 형식이 틀렸거나
        /// 다른 슬롯이 쓰는 주소면 입력칸에 이유를 보여 준다. 그 주소가 Windows 프린터 큐로 설치돼
        /// 있으면 그 큐 항목을 대신 선택한다.</summary>
        [RelayCommand]
        private void AddManualNetworkPrinter()
        {
            // On a parse failure the typed text is kept so the user can correct it, and the error
            // text appears under the field.
            if (!NetworkPrinterAddress.TryParse(ManualNetworkAddress, out NetworkPrinterAddress address))
            {
                ManualNetworkAddressError = "IP 주소 형식이 아니에요. 예: 192.168.0.100";
                AppLogger.Info(LogTag, $"네트워크 프린터 직접 입력 거부 — '{ManualNetworkAddress}'");
                return;
            }
            ManualNetworkAddressError = "";
            // The parsed address's ToString is used for occupancy checks, list lookup and as the
            // device Name, so different spellings of the same address collapse to one entry.
            string name = address.ToString();
            // Checks occupancy in order: an exact key in _occupiedPrinters, then any occupied
            // entry with the same host, then an already-listed network device carrying an
            // occupancy label with the same name; the first non-null result wins.
            string? occupied = _occupiedPrinters.TryGetValue(name, out var occupiedText)
                ? occupiedText
                : OccupiedLabelForNetworkHost(address.Host)
                    ?? Devices.FirstOrDefault(d => d.IsNetwork && d.IsOccupied
                        && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
                       ?.OccupiedBySlotLabel;
            // An occupied address is neither added nor selected; the error text names the slot
            // using it.
            if (occupied != null)
            {
                ManualNetworkAddressError = NetworkPrinterGuide.ManualAddressOccupied(occupied);
                AppLogger.Info(LogTag, $"네트워크 프린터 직접 입력 — {name} 은(는) {occupied} 사용 중");
                return;
            }
            // Uses the host to find the queue name from the last scan; without a match, the
            // canonical address text itself is tried as a queue name.
            string installedQueueName = _lastSpoolerNameByIp.TryGetValue(address.Host, out var spoolerName) ? spoolerName : name;
            // Only "usb" spooler queue entries are considered, matched case-insensitively by queue
            // name.
            DetectedDevice? queue = Devices.FirstOrDefault(d => !d.IsNetwork && d.Type == "usb"
                && string.Equals(d.Name, installedQueueName, StringComparison.OrdinalIgnoreCase));
            if (queue != null)
            {
                // Windows 프린터 큐로 설치된 주소는 그 큐 항목(Windows 인쇄 경로)으로 보낸다.
                AppLogger.Info(LogTag, $"네트워크 프린터 직접 입력 — {name} 은(는) Windows 프린터 '{queue.Name}' 으로 설치돼 있어 그 항목을 선택");
                // The queue entry goes through SelectDevice, which applies the usual occupancy
                // block and updates selection flags.
                SelectDevice(queue);
                ManualNetworkAddress = "";
                return;
            }
            // An existing network entry with the same canonical name is reused rather than
            // duplicated.
            DetectedDevice? device = Devices.FirstOrDefault(d => d.IsNetwork
                && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            if (device == null)
            {
                // Occupancy was already checked above, so the new entry gets no occupancy label.
                device = NetworkDevice(name);
                Devices.Add(device);
                // Devices.Count changed, so the computed list-state properties are raised.
                OnPropertyChanged(nameof(DevicesEmpty));
                OnPropertyChanged(nameof(HasDevices));
                OnPropertyChanged(nameof(DeviceCountText));
            }
            AppLogger.Info(LogTag, $"네트워크 프린터 직접 입력 — {name}");
            SelectDevice(device);
            // Clearing the input also leaves the error empty, because
            // OnManualNetworkAddressChanged only clears it.
            ManualNetworkAddress = "";
        }

        [RelayCommand]
        private void SelectDevice(DetectedDevice? device)
        {
            // A null command parameter is ignored.
            if (device == null) return;
            // 다른 슬롯이 쓰는 프린터는 버튼 비활성에만 의존하지 않고 이 명령에서도 막는다.
            if (device.IsOccupied)
            {
                AppLogger.Info(LogTag, $"프린터 선택 차단 — {device.DisplayName} 은(는) {device.OccupiedBySlotLabel} 사용 중");
                return;
            }
            // The model hint is only logged here; TestPrintFailed uses it later to prepend a
            // model-specific guide.
            if (device.ModelHint != PrinterModelHint.Unknown)
            {
                AppLogger.Info(LogTag, $"프린터 기종 힌트 — {device.DisplayName}: {device.ModelHint}");
            }
            // The generated setter fires OnSelectedDeviceChanged only when the value differs, so
            // re-selecting the current device keeps any confirmed baud and sweep position.
            SelectedDevice = device;
            AppLogger.Info(LogTag, $"프린터 선택: {device.DisplayName} (type={device.Type}, name={device.Name}, 추천baud={device.RecommendedBaudRate?.ToString() ?? "-"})");
            // Syncs the per-item IsSelected flags so exactly the chosen instance is highlighted.
            foreach (DetectedDevice d in Devices) d.IsSelected = ReferenceEquals(d, device);
        }

        [RelayCommand]
        private void NextFromDeviceSelect()
        {
            // Guard for when the command runs without a selection.
            if (SelectedDevice == null) return;
            CurrentStep = 3;
            // Resetting before the fire-and-forget test shows pending badges at once;
            // RunTestPrintAsync resets again at its own start.
            ResetTestProgress();
            RunTestPrintAsync();
        }

        /// <summary>Step 2 이전 — Step 1(연결 확인)로 돌아간다.</summary>
        [RelayCommand] private void GoBackToConnectionCheck() => CurrentStep = 1;

        // === Step 3: 테스트 출력 ===
        [ObservableProperty] private DiagnoseStatus _findPortStatus;
        [ObservableProperty] private DiagnoseStatus _connectStatus;
        [ObservableProperty] private DiagnoseStatus _sendDataStatus;
        [ObservableProperty] private TestPrintState _testState;
        [ObservableProperty] private string _errorMessage = "";
        [ObservableProperty] private string _errorGuide = "";
        /// <summary>
        /// Starting rate for the sweep when the selected device has no recommendation.
        /// </summary>
        [ObservableProperty] private int _selectedBaudRate = 9600;

        /// <summary>"테스트를 실제로 시도한 속도"와 "사용자가 '나왔어요'라고 확인한 속도"를 분리한다.
        /// 적용은 사용자가 확인한 속도를 우선한다.</summary>
        private int? _confirmedBaudRate;
        private bool _userConfirmedPrinting;
        /// <summary>
        /// Ordered candidate rates for the selected device; empty until the first
        /// ResetBaudConfirmationSequence.
        /// </summary>
        private IReadOnlyList<int> _baudCandidates = Array.Empty<int>();
        /// <summary>
        /// Index of the candidate for the next send; advanced only by TestPrintFailed.
        /// </summary>
        private int _baudAttemptIndex;

        /// <summary>Step 3 상태별 표시 분기.</summary>
        public bool TestStateDiagnosing => TestState == TestPrintState.Diagnosing;
        public bool TestStateAskUser => TestState == TestPrintState.AskUser;
        public bool TestStateNeedsHelp => TestState == TestPrintState.Error || TestState == TestPrintState.NoOutput;

        /// <summary>제목은 검증 결과가 아니라 보내기 상태만 말한다.</summary>
        public string TestStepTitle => TestState switch
        {
            TestPrintState.AskUser => "테스트 출력을 보냈어요",
            TestPrintState.NoOutput => "프린터를 확인해 주세요",
            TestPrintState.Error => "테스트 출력 실패",
            _ => "테스트 출력 중..."
        };

        /// <summary>테스트 출력을 보낸 뒤의 안내 문구.</summary>
        public string TestPrintNotice => "테스트 출력을 보냈어요. 글자가 적힌 영수증 1장이 나와요.";
        /// <summary>
        /// Changed only through SetRetryNextBaudSuggested, which raises RetryButtonText; writing
        /// the field directly would leave the button text stale.
        /// </summary>
        private bool _retryNextBaudSuggested;
        public string RetryButtonText => _retryNextBaudSuggested ? "다음 속도로 다시 시도" : "다시 시도";

        /// <summary>
        /// Every display property for a status is computed, so the matching On...StatusChanged hook
        /// must raise each of them.
        /// </summary>
        public string FindPortLabel => DiagnoseLabel("프린터 포트 찾기", FindPortStatus);
        public string ConnectLabel => DiagnoseLabel("프린터에 연결", ConnectStatus);
        public string SendDataLabel => DiagnoseLabel("테스트 출력 보내기", SendDataStatus);

        public string FindPortSymbol => StatusSymbol(FindPortStatus);
        public string ConnectSymbol => StatusSymbol(ConnectStatus);
        public string SendDataSymbol => StatusSymbol(SendDataStatus);

        public string FindPortColor => StatusColor(FindPortStatus);
        public string ConnectColor => StatusColor(ConnectStatus);
        public string SendDataColor => StatusColor(SendDataStatus);

        public bool FindPortIsSuccess => FindPortStatus == DiagnoseStatus.Success;
        public bool FindPortIsFail => FindPortStatus == DiagnoseStatus.Fail;
        public bool ConnectIsSuccess => ConnectStatus == DiagnoseStatus.Success;
        public bool ConnectIsFail => ConnectStatus == DiagnoseStatus.Fail;
        public bool SendDataIsSuccess => SendDataStatus == DiagnoseStatus.Success;
        public bool SendDataIsFail => SendDataStatus == DiagnoseStatus.Fail;
        /// <summary>
        /// Terminal means Success or Fail; Pending and Active are not terminal.
        /// </summary>
        public bool FindPortIsTerminal => FindPortIsSuccess || FindPortIsFail;
        public bool ConnectIsTerminal => ConnectIsSuccess || ConnectIsFail;
        public bool SendDataIsTerminal => SendDataIsSuccess || SendDataIsFail;

        // 진단 배지: 상태 글자(✓/✗/●/○) 대신 텍스트 라벨(완료/실패/진행중/대기)로 표시한다.
        public string FindPortBadgeText => StatusBadgeText(FindPortStatus);
        public string ConnectBadgeText => StatusBadgeText(ConnectStatus);
        public string SendDataBadgeText => StatusBadgeText(SendDataStatus);
        public string FindPortBadgeBg => StatusBadgeBg(FindPortStatus);
        public string ConnectBadgeBg => StatusBadgeBg(ConnectStatus);
        public string SendDataBadgeBg => StatusBadgeBg(SendDataStatus);
        public string FindPortBadgeFg => StatusBadgeFg(FindPortStatus);
        public string ConnectBadgeFg => StatusBadgeFg(ConnectStatus);
        public string SendDataBadgeFg => StatusBadgeFg(SendDataStatus);

        /// <summary>
        /// Lists all nine FindPort-derived properties; a new derived property also has to be added
        /// here.
        /// </summary>
        partial void OnFindPortStatusChanged(DiagnoseStatus value)
        {
            OnPropertyChanged(nameof(FindPortLabel));
            OnPropertyChanged(nameof(FindPortSymbol));
            OnPropertyChanged(nameof(FindPortColor));
            OnPropertyChanged(nameof(FindPortIsSuccess));
            OnPropertyChanged(nameof(FindPortIsFail));
            OnPropertyChanged(nameof(FindPortIsTerminal));
            OnPropertyChanged(nameof(FindPortBadgeText));
            OnPropertyChanged(nameof(FindPortBadgeBg));
            OnPropertyChanged(nameof(FindPortBadgeFg));
        }

        partial void OnConnectStatusChanged(DiagnoseStatus value)
        {
            OnPropertyChanged(nameof(ConnectLabel));
            OnPropertyChanged(nameof(ConnectSymbol));
            OnPropertyChanged(nameof(ConnectColor));
            OnPropertyChanged(nameof(ConnectIsSuccess));
            OnPropertyChanged(nameof(ConnectIsFail));
            OnPropertyChanged(nameof(ConnectIsTerminal));
            OnPropertyChanged(nameof(ConnectBadgeText));
            OnPropertyChanged(nameof(ConnectBadgeBg));
            OnPropertyChanged(nameof(ConnectBadgeFg));
        }

        partial void OnSendDataStatusChanged(DiagnoseStatus value)
        {
            OnPropertyChanged(nameof(SendDataLabel));
            OnPropertyChanged(nameof(SendDataSymbol));
            OnPropertyChanged(nameof(SendDataColor));
            OnPropertyChanged(nameof(SendDataIsSuccess));
            OnPropertyChanged(nameof(SendDataIsFail));
            OnPropertyChanged(nameof(SendDataIsTerminal));
            OnPropertyChanged(nameof(SendDataBadgeText));
            OnPropertyChanged(nameof(SendDataBadgeBg));
            OnPropertyChanged(nameof(SendDataBadgeFg));
        }

        /// <summary>
        /// Raises the state-derived flags and the title so the step 3 panel switches with
        /// TestState.
        /// </summary>
        partial void OnTestStateChanged(TestPrintState value)
        {
            OnPropertyChanged(nameof(TestStateDiagnosing));
            OnPropertyChanged(nameof(TestStateAskUser));
            OnPropertyChanged(nameof(TestStateNeedsHelp));
            OnPropertyChanged(nameof(TestStepTitle));
        }

        /// <summary>
        /// Clears badges, state and error text, but not the baud candidates or index, so retries
        /// continue the sweep where TestPrintFailed left it.
        /// </summary>
        private void ResetTestProgress()
        {
            FindPortStatus = DiagnoseStatus.Pending;
            ConnectStatus = DiagnoseStatus.Pending;
            SendDataStatus = DiagnoseStatus.Pending;
            TestState = TestPrintState.Diagnosing;
            ErrorMessage = "";
            ErrorGuide = "";
            SetRetryNextBaudSuggested(false);
        }

        /// <summary>9100(RAW) 연결이 거부된 네트워크 프린터를 호스트당 한 번, 열린 LPD/IPP 포트로
        /// 전환한다. 전환했으면 true — 호출부가 테스트 출력을 다시 보낸다.</summary>
        private async Task<bool> TrySwitchNetworkProtocolAsync(DetectedDevice device, string error)
        {
            // Only a refused connection qualifies; timeouts and other errors never trigger the
            // fallback.
            if (!NetworkIo.IsConnectionRefused(error)) return false;
            // Only a parsable RAW address is switched; an address already on LPD or IPP is not
            // switched again.
            if (!NetworkPrinterAddress.TryParse(device.Name, true, out NetworkPrinterAddress address) || !address.IsRaw) return false;
            if (string.Equals(_protocolSwitchTriedFor, address.Host, StringComparison.OrdinalIgnoreCase)) return false;
            // Recorded before the probe, so a probe that fails or times out still counts as the
            // single try for this host.
            _protocolSwitchTriedFor = address.Host;
            NetworkPrinterProtocol? protocol = null;
            try
            {
                // A 3-second limit; the token goes both to Task.Run and to the probe, and a
                // cancellation or probe exception is caught below and leaves protocol null.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                CancellationToken token = cts.Token;
                protocol = await Task.Run(() => _detectFallbackProtocol(address.Host, token), token);
            }
            catch (Exception ex)
            {
                AppLogger.Warn(LogTag, $"프로토콜 폴백 탐지 실패 — {address.Host}: {ex.Message}");
            }
            if (protocol == null)
            {
                AppLogger.Info(LogTag, $"9100 거부 — {address.Host} 에 열린 LPD/IPP 포트 없음");
                return false;
            }
            // Keeps the host and changes only the protocol part of the address.
            NetworkPrinterAddress switched = address.WithProtocol(protocol.Value);
            // Switching is skipped when another slot already uses this host.
            string? occupied = OccupiedLabelForNetworkHost(address.Host);
            if (occupied != null)
            {
                AppLogger.Info(LogTag, $"9100 거부 — {address.Host} 는 {occupied} 사용 중이라 {switched.ProtocolLabel} 전환 생략");
                return false;
            }
            AppLogger.Info(LogTag, $"9100 거부 — {address.Host} 를 {switched.ProtocolLabel} 로 전환: {switched}");
            // Renames the shared DetectedDevice instance in place, so both the Devices entry and
            // SelectedDevice carry the new address; SummaryDeviceName is raised because it reads
            // from that device.
            device.Rename(switched.ToString(), NetworkPrinterScanner.DisplayNameFor(switched));
            OnPropertyChanged(nameof(SummaryDeviceName));
            return true;
        }

        /// <summary>다른 슬롯이 이미 쓰는 장치면 그 슬롯 라벨. 네트워크는 같은 호스트, 드라이버 없는 USB 는
        /// 같은 모델(포트를 아는 경우 같은 포트)을 같은 장치로 본다.</summary>
        private string? OccupiedLabelFor(DetectedDevice d)
        {
            // Checks in order: exact Name key, then same network host, then raw USB model and
            // port. Serial ports and queues match only by exact name.
            if (_occupiedPrinters.TryGetValue(d.Name, out var label)) return label;
            if (d.IsNetwork && NetworkPrinterAddress.TryParse(d.Name, true, out NetworkPrinterAddress address))
                return OccupiedLabelForNetworkHost(address.Host);
            if (d.IsRawUsb && RawUsbDeviceId.TryParse(d.Name, out RawUsbDeviceId id))
            {
                foreach (KeyValuePair<string, string> entry in _occupiedPrinters)
                {
                    // Same model and compatible ports: if either id has no port, any same-model
                    // device matches; if both have ports, they must be equal. For example, an
                    // occupied id with port 2 blocks the same model on port 2 but not on port 3.
                    if (RawUsbDeviceId.TryParse(entry.Key, out RawUsbDeviceId occupiedId) && occupiedId.SameModel(id)
                        && (occupiedId.Port == null || id.Port == null || occupiedId.Port == id.Port))
                        return entry.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Entries whose keys do not parse as network addresses are skipped; hosts compare
        /// case-insensitively and the first matching label is returned.
        /// </summary>
        private string? OccupiedLabelForNetworkHost(string host)
        {
            foreach (KeyValuePair<string, string> entry in _occupiedPrinters)
            {
                if (NetworkPrinterAddress.TryParse(entry.Key, true, out NetworkPrinterAddress occupiedAddress)
                    && string.Equals(occupiedAddress.Host, host, StringComparison.OrdinalIgnoreCase))
                    return entry.Value;
            }
            return null;
        }

        /// <summary>
        /// Serial devices other than Bluetooth get a sweep built from SelectedBaudRate; every other
        /// device gets the current rate as its only candidate, so TestPrintFailed never offers a
        /// next speed for them.
        /// </summary>
        private void ResetBaudConfirmationSequence()
        {
            DetectedDevice? d = SelectedDevice;
            _baudCandidates = (d != null && PrinterTransportFactory.IsSerial(d.Type, d.Name) && !d.IsBluetooth)
                ? SerialPrinterTransport.GetBaudRateSweep(SelectedBaudRate)
                : new[] { SelectedBaudRate };
            // Each rebuild restarts at the first candidate.
            _baudAttemptIndex = 0;
        }

        private void SetRetryNextBaudSuggested(bool value)
        {
            // Raises the button text only when the flag actually changes.
            if (_retryNextBaudSuggested == value) return;
            _retryNextBaudSuggested = value;
            OnPropertyChanged(nameof(RetryButtonText));
        }

        /// <summary>자동 포트/속도 선택: 선택된 프린터에 테스트 출력을 보낸다.
        /// 시리얼은 현재 후보 속도로 보내고, 사용자가 "나왔어요"라고 확인하기 전까지
        /// 그 속도를 확정하지 않는다.</summary>
        [RelayCommand]
        private async Task RunTestPrintAsync()
        {
            DetectedDevice? device = SelectedDevice;
            // Without a device or PrinterService the test is not attempted and the Error state
            // explains why.
            if (device == null || _printerService == null)
            {
                AppLogger.Warn(LogTag, $"테스트 출력 불가 — device={(device == null ? "null" : device.Name)}, printerService={(_printerService == null ? "null" : "ok")}");
                TestState = TestPrintState.Error;
                ErrorMessage = "프린터가 선택되지 않았어요";
                ErrorGuide = "이전으로 돌아가서 프린터를 선택해주세요.";
                return;
            }
            // Runs on every attempt, including the recursive retry after a protocol switch.
            ResetTestProgress();
            bool isSerial = PrinterTransportFactory.IsSerial(device.Type, device.Name);
            // Rebuilds when no sweep exists yet or when the index has passed the end.
            if (_baudCandidates.Count == 0 || _baudAttemptIndex >= _baudCandidates.Count)
                ResetBaudConfirmationSequence();
            // For example, after one "안 나왔어요" on a three-rate sweep, the index is 1 and the second
            // rate is sent.
            int baud = _baudCandidates[_baudAttemptIndex];
            // Keeps SelectedBaudRate equal to the rate being sent, so the UI and an unconfirmed
            // BuildResult match this attempt.
            SelectedBaudRate = baud;
            SessionDiagnostics.RecordActivity(isSerial
                ? $"printer-wizard:test {device.Name}@{baud}"
                : $"printer-wizard:test {device.Name}@{SelectedBaudRate}");
            AppLogger.Info(LogTag, isSerial
                ? $"테스트 출력 시작 — {device.Name} (type={device.Type}, baud={baud}, 사용자 확인 기반 {_baudAttemptIndex + 1}/{_baudCandidates.Count})"
                : $"테스트 출력 시작 — {device.Name} (type={device.Type}, baud={SelectedBaudRate})");

            // 포트 찾기: 선택한 장치를 목록(Step 2 스캔)에서 찾았으므로 성공으로 본다.
            FindPortStatus = DiagnoseStatus.Success;
            ConnectStatus = DiagnoseStatus.Active;

            if (isSerial)
            {
                AppLogger.Info(LogTag, $"테스트 출력 baud 시도 — {device.Name} @ baud {baud}");
            }
            // The settings use the current device and paper width with Active set to true; the
            // device Name may have just been renamed by a protocol switch.
            PrinterSettings ps = BuildSettings(baud);
            // Passes no cancellation, so the test send cannot be cancelled from the wizard.
            PrintSlotResult result = await _printerService.PrintTestAsync(ps, default, "wizard");

            if (result.Success)
            {
                // The service may report the rate it actually used; otherwise the attempted rate
                // stays. Either way it is confirmed only by TestPrintSucceeded.
                SelectedBaudRate = result.BaudRate ?? baud;
                ConnectStatus = DiagnoseStatus.Success;
                SendDataStatus = DiagnoseStatus.Success;
                // A successful send is not proof of paper output, so the user is asked rather than
                // the step being marked done.
                TestState = TestPrintState.AskUser;
                PrinterDiagnostics.RecordTestResult($"sent-unverified {device.Name}@{SelectedBaudRate}");
                AppLogger.Info(LogTag, isSerial
                    ? $"테스트 출력 전송 완료(실물 확인 필요) — baud={SelectedBaudRate}, 사용자 실물 확인 대기"
                    : "테스트 출력 전송 완료(실물 확인 필요) — 사용자 실물 확인 대기");
                return;
            }

            // Fallback text used in logs and in the generic guide when the service returned no
            // error message.
            string error = result.Error ?? "테스트 출력을 보내지 못했어요";
            // 네트워크 프린터가 9100 연결을 거부했으면 LPD/IPP 로 전환해 한 번 더 보낸다.
            bool networkProtocolTried = device.IsNetwork && !NetworkPrinterGuide.IsProtocolRejected(result.Error);
            if (networkProtocolTried)
            {
                networkProtocolTried = await TrySwitchNetworkProtocolAsync(device, result.Error!);
            }
            if (networkProtocolTried)
            {
                // Retries with the renamed device; _protocolSwitchTriedFor keeps this to one extra
                // level per host, and the return means only the nested call reports the outcome.
                await RunTestPrintAsync();
                return;
            }

            // Connect is marked failed while send stays pending because no data was accepted.
            ConnectStatus = DiagnoseStatus.Fail;
            SendDataStatus = DiagnoseStatus.Pending;
            TestState = TestPrintState.Error;
            // Branch order matters: Bluetooth comes first even when the port is busy (busy only
            // adds a fifth step), then busy raw USB, busy serial, missing raw USB, network write
            // stall, protocol rejection, other network failures, and finally the raw error.
            if (device.IsBluetooth)
            {
                // 블루투스 링크 실패는 전원·절전·거리·페어링 확인이 먼저다.
                ErrorMessage = BluetoothPrinterGuide.LinkDownHeadline(device.Name);
                ErrorGuide = "프린터가 꺼져 있거나 절전 상태이거나, 컴퓨터와 너무 멀리 있을 때 이렇게 돼요.\n\n▶ 이렇게 해보세요\n1. 프린터 전원이 켜져 있는지, 블루투스 표시등이 들어와 있는지 확인해주세요\n2. 절전 상태라면 프린터 버튼을 한 번 눌러 깨운 뒤 [다시 시도]를 눌러주세요\n3. 프린터를 컴퓨터에서 3m 안쪽으로 옮겨주세요\n4. Windows 블루투스가 켜져 있고 프린터가 '페어링됨' 으로 보이는지 확인해주세요. 목록에 없으면 다시 페어링해주세요" + (result.IsPortBusy ? "\n5. 위를 다 확인했는데도 그대로면 다른 POS 프로그램이 이 포트를 쓰고 있을 수 있어요. 그 프로그램을 종료한 뒤 다시 시도해주세요" : "");
                AppLogger.Info(LogTag, $"블루투스 링크 실패 판정 — {device.Name}{(result.IsPortBusy ? " (win32=5)" : "")}");
            }
            else if (result.IsPortBusy && device.IsRawUsb)
            {
                ErrorMessage = "USB 프린터를 다른 프로그램이 사용 중이에요";
                ErrorGuide = "1. 다른 POS 프로그램에서 이 프린터로 출력 중이면 끝난 뒤 [다시 시도]를 눌러주세요\n2. 그래도 안 되면 프린터 USB 선을 뺐다 다시 꽂고 [이전]에서 [다시 검색]을 눌러주세요";
            }
            else if (result.IsPortBusy)
            {
                ErrorMessage = SerialPortBusyGuide.Headline(device.Name);
                ErrorGuide = "1. 기존 POS, 카드단말, 주방 모니터 프로그램을 모두 종료한 뒤 [다시 시도]를 눌러주세요\n2. 다른 프로그램과 이 프린터를 함께 써야 하면 Windows [프린터 추가]로 제조사 드라이버를 설치한 뒤, [이전]에서 프린터 이름으로 선택해주세요";
            }
            else if (device.IsRawUsb && result.FailureLabel == "device-not-found")
            {
                ErrorMessage = "USB 프린터가 연결돼 있지 않아요";
                ErrorGuide = "1. 프린터 전원이 켜져 있고 USB 선이 컴퓨터에 꽂혀 있는지 확인해주세요\n2. 다른 USB 구멍에 꽂아본 뒤 [이전]에서 [다시 검색]을 눌러주세요";
            }
            else if (device.IsNetwork && NetworkPrinterGuide.IsWriteStall(result.Error))
            {
                // 연결은 됐지만 프린터가 데이터를 받지 않아 전송이 멈춘 경우.
                ErrorMessage = NetworkPrinterGuide.WriteStallHeadline(device.Name);
                ErrorGuide = "연결은 됐지만 프린터가 데이터를 받지 않고 있어요. 용지가 떨어졌거나 덮개가 열려 있을 때, 또는 다른 프로그램이 프린터를 붙잡고 있을 때 이렇게 돼요.\n\n▶ 이렇게 확인해보세요\n1. 프린터 앞면에 빨간 불이 켜져 있다면 용지를 다시 넣고 덮개를 꼭 닫아주세요\n2. 다른 POS 프로그램이 이 프린터로 출력 중이면 끝난 뒤 [다시 시도]를 눌러주세요\n3. 그래도 안 되면 프린터 전원을 껐다 켠 뒤 다시 시도해주세요";
                AppLogger.Info(LogTag, $"네트워크 전송 정체 판정 — {device.Name}: write watchdog");
            }
            else if (device.IsNetwork && NetworkPrinterGuide.IsProtocolRejected(result.Error))
            {
                // 연결은 됐지만 프린터가 큐 이름·경로를 거절한 경우.
                ErrorMessage = NetworkPrinterGuide.ProtocolRejectedHeadline(device.Name);
                ErrorGuide = "프린터와 통신은 됐지만 프린터가 작업을 거절했어요. 큐 이름이나 경로가 프린터 설정과 다를 때 이렇게 돼요.\n\n▶ 이렇게 확인해보세요\n1. 프린터 자체 테스트 용지나 웹 설정 페이지에서 LPD 큐 이름(예: lp, raw, PASSTHRU) 또는 IPP 경로를 확인해주세요\n2. [이전]으로 돌아가 'lpd://프린터IP/큐이름' 또는 'ipp://프린터IP/경로' 형식으로 직접 입력해주세요\n3. 다른 POS 프로그램에서 잘 나오는 프린터라면, 그 프로그램의 프린터 설정에 적힌 큐 이름을 그대로 써주세요\n4. 그래도 안 되면 프린터 전원을 껐다 켠 뒤 [다시 시도]를 눌러주세요";
                AppLogger.Info(LogTag, $"프로토콜 거절 판정 — {device.Name}: {result.Error}");
            }
            else if (device.IsNetwork)
            {
                // The local IPv4 list comes back empty when lookup fails, and the connect-failure
                // diagnosis still runs.
                NetworkPrinterGuide.ConnectFailureGuide network = NetworkPrinterGuide.DiagnoseConnectFailure(
                    device.Name, LocalIPv4Safe());
                ErrorMessage = network.Headline;
                ErrorGuide = network.Guide;
                AppLogger.Info(LogTag, $"네트워크 연결 실패 판정 — {device.Name}: {network.Kind}");
            }
            else
            {
                // The generic case shows the service's error text directly as the headline.
                ErrorMessage = error;
                ErrorGuide = "1. 프린터 전원과 케이블을 확인한 후 다시 시도해주세요\n2. 직접 설정에서 다른 포트나 속도를 선택해보세요";
                // Adds the install hint only when PrinterSpoolerPresence reports that a printer
                // expected in the spooler is missing.
                if (PrinterSpoolerPresence.IsMissing(device.Type, device.Name, _enumeratePrinters))
                {
                    ErrorGuide += "\n\nWindows에 이 프린터가 설치되어 있는지 확인해주세요.\n제어판 > 장치 및 프린터 목록에 보이지 않는다면, 프린터 드라이버를 다시 설치한 뒤 다시 시도해주세요.";
                }
            }
            AppLogger.Error(LogTag, isSerial
                ? $"테스트 출력 실패 — {device.Name} @ baud {baud}: {error}"
                : $"테스트 출력 실패 — {device.Name} @ baud {SelectedBaudRate}: {error}");
            // Every failed send logs a snapshot of ports, queues and local addresses next to the
            // error.
            AppLogger.Info(LogTag, DescribePrinterEnv());
            PrinterDiagnostics.RecordTestResult(isSerial
                ? $"fail {device.Name}@{baud}: {error}"
                : $"fail {device.Name}@{SelectedBaudRate}: {error}");
        }

        /// <summary>네트워크 연결 실패 진단에 쓰는 로컬 IPv4 주소·마스크. 조회에 실패하면 빈 목록이다.</summary>
        private static IEnumerable<(IPAddress Address, IPAddress Mask)> LocalIPv4Safe()
        {
            // Any failure yields an empty list, so
            // diagnosis still runs without local network data.
            try { return NetworkPrinterScanner.LocalIPv4().Select(h => (h.Address, h.Mask)).ToList(); }
            catch { return Array.Empty<(IPAddress, IPAddress)>(); }
        }

        /// <summary>진단 로그용 스냅샷 — 시리얼 포트, Windows 프린터 큐, 로컬 IPv4.</summary>
        private static string DescribePrinterEnv()
        {
            // The outer try covers port and spooler enumeration; a failure there returns a single
            // failure line instead of a snapshot.
            try
            {
                string[] communicationPorts = SerialPort.GetPortNames();
                var spooler = WindowsPrinterEnumerator.EnumerateLocal();
                string spoolerText = spooler.Count == 0 ? "(none)"
                    : string.Join(", ", spooler.Select(p => $"{p.Name}[{p.PortName}]{(p.IsVirtualPrinter ? "(virtual)" : "")}"));
                string network;
                // Isolated so that a failed address lookup still leaves a snapshot with ports and
                // queues.
                try { network = string.Join(", ", NetworkPrinterScanner.LocalIPv4().Select(h => $"{h.Address}/{h.Mask}")); }
                catch (Exception ex) { network = $"(조회 실패: {ex.Message})"; }
                return $"진단 스냅샷 — serialPorts=[{string.Join(", ", communicationPorts)}], spoolerPrinters=[{spoolerText}], localIPv4=[{network}]";
            }
            catch (Exception ex)
            {
                return $"진단 스냅샷 수집 실패: {ex.Message}";
            }
        }

        // === Step 3 하단 결과 버튼 ===
        /// <summary>영수증이 나옴 — 현재 속도를 확정하고 상점 설정 단계로 이동.</summary>
        [RelayCommand]
        private void TestPrintSucceeded()
        {
            // Fixes the rate the user saw printing; BuildResult prefers this over any later
            // SelectedBaudRate change.
            _confirmedBaudRate = SelectedBaudRate;
            _userConfirmedPrinting = true;
            // Stored on the device so that selecting it again later starts the sweep from the
            // confirmed rate.
            if (SelectedDevice != null) SelectedDevice.RecommendedBaudRate = SelectedBaudRate;
            PrinterDiagnostics.RecordTestResult($"user-confirmed {SelectedDevice?.Name}@{SelectedBaudRate}");
            AppLogger.Info(LogTag, $"사용자 출력 확인 — baud {SelectedBaudRate} 확정");
            CurrentStep = 4;
        }

        /// <summary>영수증이 안 나옴 — 시리얼이고 후보가 남아 있으면 다음 속도 안내를 띄우고,
        /// 후보를 모두 소진했으면 일반 문제 해결 안내를 띄운다.</summary>
        [RelayCommand]
        private void TestPrintFailed()
        {
            // Captured before the rate may advance, so messages and diagnostics name the rate that
            // actually failed.
            int testedBaud = SelectedBaudRate;
            string portText = SelectedDevice?.Name ?? "?";
            TestState = TestPrintState.NoOutput;
            // Offers the next speed only for serial devices with a candidate left; Bluetooth has a
            // single candidate and so always takes the else branch. For example, with three rates
            // and index 0, the index becomes 1 and the retry button reads "다음 속도로 다시 시도".
            if (SelectedDevice != null
                && PrinterTransportFactory.IsSerial(SelectedDevice.Type, SelectedDevice.Name)
                && _baudAttemptIndex + 1 < _baudCandidates.Count)
            {
                _baudAttemptIndex++;
                SelectedBaudRate = _baudCandidates[_baudAttemptIndex];
                SetRetryNextBaudSuggested(true);
                ErrorMessage = $"{testedBaud} 속도에서는 영수증이 나오지 않았어요";
                ErrorGuide = $"다음 속도({SelectedBaudRate})로 테스트 출력을 다시 보내볼까요?\n[다음 속도로 다시 시도]를 눌러주세요.";
                PrinterDiagnostics.RecordTestResult($"user-no-output {portText}@{testedBaud}");
                AppLogger.Info(LogTag, $"사용자 '안 나왔어요' — baud {testedBaud} 미확정, 다음 baud {SelectedBaudRate} 재시도 제안");
            }
            else
            {
                // The sweep is exhausted or does not apply: the index goes back to 0 so the next
                // retry starts from the first candidate.
                SetRetryNextBaudSuggested(false);
                _baudAttemptIndex = 0;
                // The candidate list can be empty if no test has run since the wizard opened.
                if (_baudCandidates.Count > 0) SelectedBaudRate = _baudCandidates[0];
                // 네트워크 프린터는 IP 오입력·프린터 상태를, 블루투스는 연결 끊김을, 가상 포트는 실제 프린터가
                // 아닐 가능성을 먼저 안내한다.
                if (SelectedDevice?.IsNetwork ?? false)
                {
                    ErrorMessage = "영수증이 나오지 않았나요?";
                    ErrorGuide = "입력한 IP 가 영수증 프린터가 연결된 네트워크 IP 가 아니거나, 프린터가 지금 인쇄할 수 없는 상태일 가능성이 높아요.\n\n▶ 이렇게 확인해보세요\n1. 프린터 앞면에 빨간 불이 켜져 있다면 용지를 다시 넣고 덮개를 꼭 닫아주세요\n2. 프린터 자체 테스트 용지에 적힌 IP 주소가 지금 입력한 값과 같은지 확인해주세요. 다르면 [이전]에서 용지의 IP 로 다시 입력해주세요\n3. 다른 POS 프로그램에서 잘 나오는 프린터라면, 그 프로그램에 설정된 프린터 IP 와 같은지 확인해주세요\n";
                    ErrorGuide += "\n▶ 프린터 자체 테스트 용지 뽑는 법\n프린터 전원을 끈 다음, 용지 나오는 버튼(FEED)을 누른 채로 전원을 켜주세요. 2~3초 뒤 손을 떼면 프린터 정보가 적힌 용지가 나와요. 'IP Address' 줄에 적힌 값이 프린터의 IP 예요.";
                }
                else if (SelectedDevice?.IsBluetooth ?? false)
                {
                    ErrorMessage = "영수증이 나오지 않았나요?";
                    ErrorGuide = "블루투스 프린터는 연결이 끊겨 있어도 보내기가 성공한 것처럼 보일 수 있어요. 프린터 표시등을 먼저 확인해주세요.\n\n▶ 이렇게 확인해보세요\n1. 프린터의 블루투스 표시등이 켜진 채로 있는지 확인해주세요. 깜빡이면 연결이 끊긴 상태예요\n2. 영수증 용지가 바르게 들어갔는지, 덮개가 닫혔는지 확인해주세요\n3. 프린터 전원을 껐다 켠 뒤 [다시 시도]를 눌러주세요\n4. '블루투스' 표시가 붙은 포트가 두 개라면 [이전]에서 다른 포트를 골라 다시 테스트해주세요. 하나는 Windows 가 받는 용도라 프린터로 가지 않아요\n\n다른 프린터는 [이전], 포트를 직접 정하려면 [직접 설정하기]를 눌러주세요.";
                }
                else if (SelectedDevice?.IsVirtualComPort ?? false)
                {
                    // Virtual COM ports get their own guide text, because the device behind them
                    // may not be a printer.
                    ErrorMessage = NetworkPrinterGuide.VirtualPortHeadline(SelectedDevice.Name);
                    ErrorGuide = NetworkPrinterGuide.VirtualPortNoOutputGuide(SelectedDevice.Name);
                }
                else
                {
                    ErrorMessage = "테스트한 속도에서 영수증이 나오지 않았어요";
                    ErrorGuide = "- 영수증 용지가 바르게 들어갔는지\n- 프린터 덮개가 닫혔는지\n- 프린터 전원이 켜져 있는지 확인해 주세요.\n\n다른 프린터는 [이전], 포트·속도를 직접 정하려면 [직접 설정하기]를 눌러주세요.";
                }
                // 알려진 기종이면 기종별 안내를 앞에 붙인다.
                if (SelectedDevice != null && SelectedDevice.ModelHint != PrinterModelHint.Unknown)
                {
                    // The model guide is prepended after the branch text is chosen, so it appears
                    // first for every device kind.
                    ErrorGuide = PrinterModelHints.Guide(SelectedDevice.ModelHint) + "\n\n" + ErrorGuide;
                }
                // Windows 에 설치돼 있어야 하는 프린터가 스풀러에 없으면 설치 확인을 안내한다.
                if (PrinterSpoolerPresence.IsMissing(SelectedDevice?.Type, SelectedDevice?.Name, _enumeratePrinters))
                {
                    ErrorGuide += "\n\nWindows에 이 프린터가 설치되어 있는지 확인해주세요.\n제어판 > 장치 및 프린터 목록에 보이지 않는다면, 프린터 드라이버를 다시 설치한 뒤 다시 시도해주세요.";
                }
                PrinterDiagnostics.RecordTestResult(
                    $"user-no-output {portText}@{testedBaud}");
                AppLogger.Info(LogTag, DescribePrinterEnv());
                AppLogger.Info(LogTag, $"사용자 '안 나왔어요' — baud {testedBaud} 미확정, 후보 소진 → 처음 속도({SelectedBaudRate})부터 재시도 대기");
            }
        }

        [RelayCommand]
        private async Task RetryFromStartAsync() => await RunTestPrintAsync();

        /// <summary>Step 3 이전 — Step 2(프린터 검색)로 돌아간다.</summary>
        [RelayCommand]
        private void GoBackToDeviceSelect()
        {
            // Returns without rescanning; the list from the last scan stays and the baud position
            // is untouched.
            CurrentStep = 2;
            ResetTestProgress();
        }

        // === Step 4: 추가 설정 ===
        /// <summary>4단계 설정 — 편집 상태이며 호출부가 프로파일 Receipt 에 복사한다(프린터 단위 공용).</summary>
        [ObservableProperty] private bool _orderFormEnabled = true;
        [ObservableProperty] private int _orderFormCount = 1;
        [ObservableProperty] private bool _receiptEnabled = true;
        [ObservableProperty] private int _receiptCount = 1;
        /// <summary>매수 선택지 — 주문서 1~3장, 주문전표 1~2장.</summary>
        public int[] OrderFormCountOptions { get; } = { 1, 2, 3 };
        public int[] ReceiptCountOptions { get; } = { 1, 2 };

        [ObservableProperty] private bool _ingredientEnabled;

        /// <summary>선택된 종이 폭(mm). 생성 시 전달받은 폭을 정규화해 시작한다.</summary>
        [ObservableProperty] private int _paperWidthMm = 80;
        /// <summary>폭 선택 옵션(PaperWidth.Options).</summary>
        public IReadOnlyList<int> PaperWidthOptions { get; } = PaperWidth.Options;

        /// <summary>
        /// SummaryPrintItems is computed, so each option hook raises it.
        /// </summary>
        partial void OnOrderFormEnabledChanged(bool value) => OnPropertyChanged(nameof(SummaryPrintItems));
        partial void OnOrderFormCountChanged(int value) => OnPropertyChanged(nameof(SummaryPrintItems));
        partial void OnReceiptEnabledChanged(bool value) => OnPropertyChanged(nameof(SummaryPrintItems));
        partial void OnReceiptCountChanged(int value) => OnPropertyChanged(nameof(SummaryPrintItems));
        partial void OnIngredientEnabledChanged(bool value) => OnPropertyChanged(nameof(SummaryPrintItems));
        partial void OnPaperWidthMmChanged(int value) => OnPropertyChanged(nameof(SummaryPaperWidth));

        [RelayCommand] private void ToggleOrderForm() => OrderFormEnabled = !OrderFormEnabled;
        [RelayCommand] private void ToggleReceipt() => ReceiptEnabled = !ReceiptEnabled;
        [RelayCommand] private void ToggleIngredient() => IngredientEnabled = !IngredientEnabled;

        /// <summary>Step 4 → Step 5(간단 확인).</summary>
        [RelayCommand] private void NextFromPrintSettings() => CurrentStep = 5;

        /// <summary>Step 4 이전 — Step 3(테스트 출력)로 돌아간다.</summary>
        [RelayCommand] private void GoBackToTestPrint() => CurrentStep = 3;

        // === 종료 시도(헤더 ✕ 또는 "직접 설정하기") ===
        /// <summary>Step 2 이후의 이탈은 진행한 검색·테스트를 잃으므로 확인 창을 띄우고,
        /// Step 1 에서는 잃을 것이 없어 바로 닫는다.</summary>
        [RelayCommand]
        private void RequestManualSetup()
        {
            // After step 1 a confirmation is shown because the scan and test progress would be
            // lost; at step 1 the wizard closes immediately.
            if (CurrentStep > 1) ShowExitConfirm = true;
            else RequestClose?.Invoke();
        }

        [RelayCommand]
        private void ConfirmManualSetup()
        {
            AppLogger.Info(LogTag, $"직접 설정으로 이동(설정도우미 종료) — step {CurrentStep}에서 이탈");
            ShowExitConfirm = false;
            // Closing is left to whoever set RequestClose; nothing happens if it is unset.
            RequestClose?.Invoke();
        }

        [RelayCommand] private void CancelManualSetup() => ShowExitConfirm = false;

        // === 완료 ===
        /// <summary>설정도우미를 닫을 때 호출한다 — Window 를 소유한 쪽이 설정한다.</summary>
        public Action? RequestClose;

        /// <summary>완료 시 호출부(등록 모달·설정 화면)에 돌려줄 결과. 속도는 사용자가 확인한 속도를
        /// 우선하고, 없으면 현재 선택된 속도를 쓴다.</summary>
        public PrinterWizardResult BuildResult()
        {
            // PortName is empty with no selection. Baud prefers the confirmed rate: for example,
            // if 115200 was confirmed and SelectedBaudRate later changed, 115200 is returned, and
            // without confirmation the current SelectedBaudRate is used.
            var result = new PrinterWizardResult
            {
                PortName = SelectedDevice?.Name ?? "",
                BaudRate = _confirmedBaudRate ?? SelectedBaudRate,
                OrderFormEnabled = OrderFormEnabled,
                OrderFormCount = OrderFormCount,
                ReceiptEnabled = ReceiptEnabled,
                ReceiptCount = ReceiptCount,
                IngredientEnabled = IngredientEnabled,
                PaperWidthMm = PaperWidthMm
            };
            // Lets the caller tell a user-verified setup from one where the test was only sent or
            // skipped.
            result.UserConfirmedPrinting = _userConfirmedPrinting;
            AppLogger.Info(LogTag, $"설정도우미 완료 — port={result.PortName}, baud={result.BaudRate}, " +
                $"주문서={(result.OrderFormEnabled ? result.OrderFormCount + "장" : "off")}, " +
                $"주문전표={(result.ReceiptEnabled ? result.ReceiptCount + "장" : "off")}, " +
                $"원산지={(result.IngredientEnabled ? "on" : "off")}, 용지={result.PaperWidthMm}mm");
            return result;
        }

        /// <summary>
        /// Falls back to "serialport" with an empty name when nothing is selected; Active is always
        /// true for test sends.
        /// </summary>
        private PrinterSettings BuildSettings(int baudRate) => new PrinterSettings
        {
            Type = SelectedDevice?.Type ?? "serialport",
            Name = SelectedDevice?.Name ?? "",
            BaudRate = baudRate,
            PaperWidthMm = PaperWidthMm,
            Active = true
        };

        // === 표시 라벨/색상 ===
        // 진단 단계 라벨은 상태와 무관하게 고정 문구다.
        private static string DiagnoseLabel(string label, DiagnoseStatus status)
            => label;

        /// <summary>
        /// Values outside the four known statuses get an empty badge.
        /// </summary>
        private static string StatusBadgeText(DiagnoseStatus status) => status switch
        {
            DiagnoseStatus.Pending => "대기",
            DiagnoseStatus.Active => "진행중",
            DiagnoseStatus.Success => "완료",
            DiagnoseStatus.Fail => "실패",
            _ => ""
        };

        // 진단 상태별 배지 배경·글자색.
        private static string StatusBadgeBg(DiagnoseStatus status) => status switch
        {
            DiagnoseStatus.Success => "#DCFCE7",
            DiagnoseStatus.Fail => "#FEE2E2",
            DiagnoseStatus.Active => "#FFF3E8",
            _ => "#EAEBEE"
        };

        /// <summary>
        /// The last branch covers Pending and any other value.
        /// </summary>
        private static string StatusBadgeFg(DiagnoseStatus status) => status switch
        {
            DiagnoseStatus.Success => "#16A34A",
            DiagnoseStatus.Fail => "#DC2626",
            DiagnoseStatus.Active => "#FF6F0F",
            _ => "#868B94"
        };

        /// <summary>
        /// The last branch covers Pending and any other value.
        /// </summary>
        private static string StatusSymbol(DiagnoseStatus status) => status switch
        {
            DiagnoseStatus.Success => "✓",
            DiagnoseStatus.Fail => "✗",
            DiagnoseStatus.Active => "●",
            _ => "○"
        };

        /// <summary>
        /// The last branch covers Pending and any other value.
        /// </summary>
        private static string StatusColor(DiagnoseStatus status) => status switch
        {
            DiagnoseStatus.Success => "#16A34A",
            DiagnoseStatus.Fail => "#DC2626",
            DiagnoseStatus.Active => "#FF6F0F",
            _ => "#9CA3AF"
        };

        // === Step 4·5 요약 ===
        public string SummaryDeviceName => SelectedDevice?.DisplayName ?? SelectedDevice?.Name ?? "-";
        /// <summary>
        /// Falls back to the serial label when no device is selected.
        /// </summary>
        public string SummaryConnectionType => SelectedDevice?.TypeLabel ?? "시리얼";
        /// <summary>
        /// Built from the step 4 flags: for example, order form on with 2 copies, receipt off and
        /// origin on gives "주문서 2장, 원산지 표기"; all off gives "없음".
        /// </summary>
        public string SummaryPrintItems
        {
            get
            {
                var items = new List<string>();
                if (OrderFormEnabled) items.Add($"주문서 {OrderFormCount}장");
                if (ReceiptEnabled) items.Add($"주문전표 {ReceiptCount}장");
                if (IngredientEnabled) items.Add("원산지 표기");
                return items.Count > 0 ? string.Join(", ", items) : "없음";
            }
        }
        /// <summary>
        /// Limit for a single network discovery run, used by AppendNetworkDevicesAsync.
        /// </summary>
        private static readonly TimeSpan NetworkScanTimeout = TimeSpan.FromSeconds(8);

        // ==================================================================
        // 장치 탐지
        //   - (a) 시리얼 포트: SerialPort.GetPortNames() + 제조사 식별
        //   - (b) Windows 프린터 큐: WindowsPrinterEnumerator 열거
        //   - (c) Windows 프린터 큐에 없는 USB 인쇄 장치
        // ==================================================================
        /// <summary>사무용(레이저·잉크젯·복합기) 드라이버 토큰 — 영수증 프린터가 아니므로
        /// 제조사가 식별돼도 프로파일(추천 Baud rate)을 매칭하지 않는다.</summary>
        private static readonly string[] DocumentDriverTokens =
            { "SPL", "PCL", "XPS", "LASER", "MFP", "COLOR", "INKJET", "SCX", "CLP", "CLX", "ML-", "SL-" };

        /// <summary>
        /// The upper-cased text is checked against the office-driver tokens first, so any of them
        /// gives null even when a vendor name is present; otherwise vendor substrings are tested in
        /// a fixed order and the first match returns its profile with a recommended rate of 115200
        /// or 9600.
        /// </summary>
        internal static PrinterProfile? MatchProfile(string manufacturer)
        {
            var upper = manufacturer.ToUpperInvariant();
            // 사무용 드라이버는 제조사가 식별돼도 매칭하지 않는다.
            if (DocumentDriverTokens.Any(t => upper.Contains(t))) return null;
            if (upper.Contains("EPSON")) return new PrinterProfile("Epson", 115200);
            if (upper.Contains("BIXOLON")) return new PrinterProfile("Bixolon", 115200);
            if (upper.Contains("SAM4S") || upper.Contains("SAMSUNG")) return new PrinterProfile("Sam4s", 9600);
            if (upper.Contains("STAR")) return new PrinterProfile("Star", 9600);
            return null;
        }

        /// <summary>
        /// Pairs the matched profile name with the rate that becomes
        /// DetectedDevice.RecommendedBaudRate for serial ports.
        /// </summary>
        internal record PrinterProfile(string Name, int BaudRate);

        /// <summary>COM 포트 이름 → 장치 표시 이름 매핑.</summary>
        private static Dictionary<string, string> GetComPortFriendlyNames() => ComPortNames.GetFriendlyNames();

        /// <summary>시리얼 포트 + Windows 프린터 큐 + 드라이버 없는 USB 인쇄 장치를 감지한다.
        /// 스풀러 열거 결과는 호출부에 함께 돌려준다.</summary>
        private List<DetectedDevice> ScanAllDevices(out List<DiscoveredPrinter> spoolerPrinters)
        {
            // Final order: serial ports, then spooler queues, then driverless USB devices.
            var devices = new List<DetectedDevice>();
            var serialDevices = new List<DetectedDevice>();
            // Windows 프린터 큐 열거 먼저: 가상/스풀 프린터가 어떤 COM 포트를 쓰는지 알아야
            // 시리얼 경로에서 그 포트를 영수증 프린터로 잘못 잡는 오분류를 막을 수 있다.
            var printers = new List<DiscoveredPrinter>();
            try
            {
                // A failure leaves the list empty, so serial ports are still listed, just without
                // spooler-owned port exclusion.
                printers = (_enumeratePrinters ?? WindowsPrinterEnumerator.EnumerateLocal)();
            }
            catch (Exception ex)
            {
                AppLogger.Warn(LogTag, $"설치된 프린터 열거 실패(스풀러): {ex.Message}");
            }
            // Assigned on every path, including after a failed enumeration.
            spoolerPrinters = printers;
            // 스풀러 프린터가 쓰는 COM 포트는 별도 시리얼 항목으로 중복 표시하지 않는다.
            HashSet<string> printerOwnedPorts = PrinterDeviceMerge.PrinterOwnedComPorts(printers);

            // (a) 시리얼/COM 포트. 스풀러 출력 포트인 항목은 제외한다.
            try
            {
                // Friendly-name lookups use the upper-cased port name as the key.
                var portToFriendly = GetComPortFriendlyNames();
                foreach (var port in SerialPort.GetPortNames())
                {
                    // Skips ports that a spooler queue writes to, so the printer shows once, as
                    // its queue.
                    if (!PrinterDeviceMerge.IsFreeSerialPort(port, printerOwnedPorts)) continue;
                    portToFriendly.TryGetValue(port.ToUpper(), out var friendlyName);
                    // A profile, and with it a recommended rate, only comes from a known friendly
                    // name.
                    var profile = friendlyName != null ? MatchProfile(friendlyName) : null;
                    var displayName = friendlyName != null ? $"{port} ({friendlyName})" : port;
                    serialDevices.Add(new DetectedDevice
                    {
                        Type = "serialport",
                        Name = port,
                        DisplayName = displayName,
                        Manufacturer = friendlyName,
                        MatchedProfile = profile?.Name,
                        RecommendedBaudRate = profile?.BaudRate
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure here drops only the serial entries; queues and USB devices are still
                // listed.
                AppLogger.Warn(LogTag, $"시리얼 포트 열거 실패: {ex.Message}");
            }
            // USB 시리얼 후보를 앞에, 가상 포트를 뒤에 둔다.
            devices.AddRange(serialDevices
                .OrderByDescending(d => d.IsUsbSerialCandidate)
                .ThenBy(d => d.IsVirtualComPort));

            // (b) 설치된 Windows 프린터 큐 중 스풀러로 출력할 수 있는 것
            foreach (var p in printers)
            {
                // Queues that cannot be printed to through the spooler are not offered.
                if (!p.IsSpoolerAddressable) continue;
                // The profile comes from the driver name; no rate is recommended because queue
                // printing takes no baud setting.
                var matched = MatchProfile(p.DriverName);
                var displayName = string.IsNullOrEmpty(p.PortName) ? p.Name : $"{p.Name} ({p.PortName})";
                devices.Add(new DetectedDevice
                {
                    Type = "usb",
                    Name = p.Name,
                    DisplayName = displayName,
                    Manufacturer = p.DriverName, // 드라이버 이름으로 제조사 대략 파악
                    MatchedProfile = matched?.Name,
                    RecommendedBaudRate = null
                });
            }

            // (c) Windows 프린터 큐로 설치되지 않은 USB 인쇄 장치.
            var driverlessUsb = PrinterDeviceMerge.DriverlessUsbDevices(_enumerateUsbDevices(), printers);
            // The USB enumeration call above has no local try, so its exceptions reach
            // ScanDevicesAsync's catch and drop this whole local scan.
            foreach (var u in driverlessUsb)
            {
                // 같은 모델이 여러 대면 포트를 붙인 이름으로 구분한다.
                bool sameModelMultiple = driverlessUsb.Count(x => x.Id.SameModel(u.Id)) > 1;
                // The profile is matched on the description first, then the manufacturer; the rate
                // stays null for raw USB.
                devices.Add(new DetectedDevice
                {
                    Type = "rawusb",
                    Name = sameModelMultiple ? u.NameWithPort : u.Name,
                    DisplayName = u.DisplayName,
                    Manufacturer = u.Manufacturer ?? u.Description,
                    MatchedProfile = MatchProfile(u.Description ?? u.Manufacturer ?? "")?.Name,
                    RecommendedBaudRate = null
                });
            }

            // The caller rechecks the generation before using these devices.
            return devices;
        }
    }
}
