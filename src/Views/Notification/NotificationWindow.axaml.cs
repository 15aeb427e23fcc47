using Avalonia.Controls;

namespace welretec.Views.Notification;

/// <summary>신규 주문 팝업. NotificationService 가 만들고, 배치하고, 닫는다.</summary>
public partial class NotificationWindow : Window
{
    public NotificationWindow()
    {
        InitializeComponent();
    }
}
