using CommunityToolkit.Mvvm.ComponentModel;

namespace welretec.ViewModels;

/// <summary>
/// 모든 ViewModel의 기본 클래스. CommunityToolkit.Mvvm의 ObservableObject 기반.
/// MVVM Source Generator가 [ObservableProperty] 및 [RelayCommand] 코드를 자동 생성합니다.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
