/*
 * Avalonia user control whose code only loads its XAML layout.
 */
using Avalonia.Controls;

namespace welretec.Views.Common;

public partial class UnsupportedStoreView : UserControl
{
    public UnsupportedStoreView()
    {
        // Builds the child controls from the paired XAML markup.
        InitializeComponent();
    }
}
