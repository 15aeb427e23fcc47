using Avalonia.Controls;

namespace welretec.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>최소화를 풀고 앞으로 가져온다. 브라우저 로그인 뒤나 두 번째 실행의 신호에 쓰인다.</summary>
    public void BringToForeground()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Activate();
        // Topmost on and off raises the window above others where Activate alone is refused.
        Topmost = true;
        Topmost = false;
    }
}
