using Avalonia.Controls;
using Avalonia.Interactivity;
using welretec.ViewModels.Settings;

namespace welretec.Views.Settings;

public partial class PrinterWizardWindow : Window
{
    public PrinterWizardWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is PrinterWizardViewModel vm)
            {
                // A close requested by the view model returns null, like OnClose, so the caller
                // gets no setup.
                vm.RequestClose = () => Close(null);
            }
        };
        // Runs however the window closes, so the network scan is always cancelled.
        Closed += (_, _) =>
        {
            if (DataContext is PrinterWizardViewModel vm)
            {
                vm.CancelNetworkScan();
            }
        };
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void OnComplete(object? sender, RoutedEventArgs e)
    {
        if (DataContext is PrinterWizardViewModel vm)
        {
            Close(vm.BuildResult());
        }
        else
        {
            Close(null);
        }
    }
}
