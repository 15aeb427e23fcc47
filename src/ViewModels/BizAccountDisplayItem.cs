using CommunityToolkit.Mvvm.ComponentModel;

namespace welretec.ViewModels;

/// <summary>
/// FranchiseSelectView 비즈 계정 선택용 UI ViewModel.
/// </summary>
public partial class BizAccountDisplayItem : ObservableObject
{
    public long Id { get; set; }
    public string DisplayName { get; set; } = "";

    /// <summary>
    /// Only IsSelected raises change notifications; setting Id or DisplayName later does not
    /// refresh bound views.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
