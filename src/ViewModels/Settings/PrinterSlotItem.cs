using CommunityToolkit.Mvvm.ComponentModel;
using welretec.Models;

namespace welretec.ViewModels.Settings;

/// <summary>설정 화면 프린터 탭의 슬롯 한 줄 — AppSettingsService.PrinterSettings[Index] 를 보여 준다.</summary>
public partial class PrinterSlotItem : ObservableObject
{
    public PrinterSlotItem(int index, PrinterSettings settings)
    {
        Index = index;
        Load(settings);
    }

    public int Index { get; }
    public string Title => $"{Index + 1}번 프린터";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConfigured), nameof(NameText))]
    private string _name = "";

    [ObservableProperty] private bool _active;

    public bool IsConfigured => !string.IsNullOrWhiteSpace(Name);
    public string NameText => IsConfigured ? Name : "설정된 프린터가 없어요";

    /// <summary>저장된 슬롯 설정을 다시 읽는다.</summary>
    internal void Load(PrinterSettings settings)
    {
        Name = settings.Name;
        Active = settings.Active;
    }
}
