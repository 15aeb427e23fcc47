using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using welretec.ViewModels.Help;

namespace welretec.Views.Help
{
    public partial class HelpRequestWindow : Window
    {
        public HelpRequestWindow()
        {
            // Loads the paired .axaml markup; skipping it leaves the window empty.
            AvaloniaXamlLoader.Load(this);
        }
    }
}
