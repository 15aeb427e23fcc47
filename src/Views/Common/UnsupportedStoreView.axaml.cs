using Avalonia.Controls;

namespace welretec.Views.Common;

public partial class UnsupportedStoreView : UserControl
{
    public UnsupportedStoreView()
    {
        // Loads the markup, whose uncompiled bindings resolve Title, IsTitleVisible, Message and
        // Description on the DataContext at runtime.
        InitializeComponent();
    }
}
