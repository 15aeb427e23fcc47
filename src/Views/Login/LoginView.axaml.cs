/*
 * Avalonia user control whose constructor builds its markup-defined layout.
 */
using Avalonia.Controls;

namespace welretec.Views.Login
{
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }
    }
}
