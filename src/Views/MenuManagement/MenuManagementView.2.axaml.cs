using Avalonia.Controls;

namespace welretec.Views.MenuManagement;

public partial class MenuManagementView : UserControl
{
}
