using CommunityToolkit.Mvvm.ComponentModel;

namespace welretec.Services;

/// <summary>화면을 떠날 때 구독 해제 등이 필요한 페이지가 구현한다.</summary>
public interface INavigationLeave
{
    void OnNavigationLeave();
}

/// <summary>메인 창 콘텐츠 영역에 보일 페이지(뷰모델)를 들고 있다.</summary>
public partial class NavigationService : ObservableObject
{
    [ObservableProperty]
    private object? _currentPage;

    public void NavigateTo(object page)
    {
        if (ReferenceEquals(CurrentPage, page)) return;
        (CurrentPage as INavigationLeave)?.OnNavigationLeave();
        CurrentPage = page;
    }
}
