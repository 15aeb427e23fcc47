/*
 * Code-behind for an Avalonia user control that only loads its layout.
 */
using Avalonia.Controls;

namespace welretec.Views.Settings;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
