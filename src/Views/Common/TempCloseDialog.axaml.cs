using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace welretec.Views.Common
{
    public class TempCloseDialog : UserControl
    {
        public TempCloseDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads the paired XAML, whose x:Class must name this exact type.
        /// </summary>
        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
    }
}
