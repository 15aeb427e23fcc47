using Avalonia.Controls;

namespace welretec.Views.Common;

/// <summary>홈 상단의 영업 상태 막대. DataContext 는 OperationStatusViewModel.</summary>
public partial class OperationStatusBar : UserControl
{
    public OperationStatusBar()
    {
        InitializeComponent();
    }
}
