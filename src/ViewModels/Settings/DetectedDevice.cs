/*
 * Describes one detected printer connection for the settings picker, with computed flags that
 * decide how it is labelled, badged and whether it can be chosen. The Type string separates
 * network, raw USB and serial entries, and serial entries are further sorted by Manufacturer
 * through the virtual, Bluetooth and USB-serial detectors. A non-null OccupiedBySlotLabel dims the
 * entry and hides its model hint and recommendation.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace welretec.ViewModels.Settings;

public partial class DetectedDevice : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public string Type { get; set; } = "serialport"; // serialport, usb, rawusb, network
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Manufacturer { get; set; }

    public bool IsNetwork => Type == "network";

    public bool IsRawUsb => Type == "rawusb";

    public Services.Printer.PrinterModelHint ModelHint => Services.Printer.PrinterModelHints.Classify(Manufacturer, DisplayName);
    /// <summary>
    /// The model badge appears only when classification found a model and no other slot already
    /// uses the device.
    /// </summary>
    public bool ShowModelHint => ModelHint != Services.Printer.PrinterModelHint.Unknown && !IsOccupied;
    public string ModelHintLabel => Services.Printer.PrinterModelHints.Badge(ModelHint);

    /// <summary>Com0Com 가상 COM (실물 프린터 아님) — 표시 태그로 선택 가능.</summary>
    public const string VirtualPortLabel = "가상 포트 · 실물 아님";
    /// <summary>블루투스 가상 COM ("Standard Serial over Bluetooth link" 등) — 표시 태그로 선택 가능.</summary>
    public const string BluetoothPortLabel = "블루투스";

    public bool IsVirtualComPort =>
        Type == "serialport" && Services.Printer.VirtualComPortDetector.IsVirtual(Manufacturer);
    public bool IsBluetooth =>
        Type == "serialport" && Services.Printer.BluetoothComPortDetector.IsBluetooth(Manufacturer);
    /// <summary>
    /// A virtual COM port is never offered as a USB printer, even if its manufacturer would match.
    /// </summary>
    public bool IsUsbSerialCandidate =>
        Type == "serialport" && !IsVirtualComPort && Services.Printer.UsbSerialPortCandidate.IsCandidate(Manufacturer);
    public bool HasRecommendation => MatchedProfile != null || IsUsbSerialCandidate;
    /// <summary>
    /// A matched profile wins over the USB-serial label when both apply.
    /// </summary>
    public string RecommendationLabel => MatchedProfile != null ? "자동 설정 추천" : "USB 프린터 추천";

    /// <summary>재감지 때 자동 선택 유지용 — 모델 프로파일 ID</summary>
    public string? MatchedProfile { get; set; }

    /// <summary>추천 baud — 위자드 prefill.</summary>
    public int? RecommendedBaudRate { get; set; }

    public string? OccupiedBySlotLabel { get; set; }
    /// <summary>
    /// Any non-null label, even an empty string, marks the device as occupied.
    /// </summary>
    public bool IsOccupied => OccupiedBySlotLabel != null;
    public bool IsSelectable => !IsOccupied;
    public bool IsDimmed => !IsSelectable;
    public string OccupiedLabel => $"{OccupiedBySlotLabel}에서 사용 중";

    public bool ShowRecommendation => HasRecommendation && !IsOccupied;

    /// <summary>
    /// usb and rawusb share the "USB" label, and any unrecognised type falls back to serial.
    /// </summary>
    public string TypeLabel => Type switch
    {
        "usb" => "USB",
        "rawusb" => "USB",
        "network" => "네트워크",
        _ => "시리얼"
    };

    /// <summary>
    /// Name and DisplayName are plain properties, so change notifications are raised here by hand
    /// for the view to refresh.
    /// </summary>
    internal void Rename(string name, string displayName)
    {
        Name = name;
        DisplayName = displayName;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(DisplayName));
    }
}
