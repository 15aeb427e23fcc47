using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;

namespace welretec.Views.Login
{
    public class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passing false skips loading the markup, leaving the control without content.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
