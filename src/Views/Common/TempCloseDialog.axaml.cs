/*
 * Avalonia user control with no code-behind logic; its layout lives in the paired XAML markup.
 */
using Avalonia.Controls;

namespace welretec.Views.Common
{
    public partial class TempCloseDialog : UserControl
    {
        public TempCloseDialog()
        {
            // Builds the control tree from the XAML markup, so it must run before any child
            // control is used.
            InitializeComponent();
        }
    }
}
