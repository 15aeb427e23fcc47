/*
 * Runs the printer setup wizard as a dialog whose result is the view model's built result on
 * completion, or null on any other close. The sheet-count combos get their templates here, and
 * closing the window cancels any network scan.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using welretec.ViewModels.Settings;

namespace welretec.Views.Settings;

public partial class PrinterWizardWindow : Window
{
    public PrinterWizardWindow()
    {
        InitializeComponent();
        // 매수 선택 상자는 숫자 대신 "N장"으로 보여 준다.
        OrderFormCountCombo.ItemTemplate = CreateSheetCountItemTemplate();
        OrderFormCountCombo.SelectionBoxItemTemplate = CreateSheetCountSelectionTemplate();
        ReceiptCountCombo.ItemTemplate = CreateSheetCountItemTemplate();
        ReceiptCountCombo.SelectionBoxItemTemplate = CreateSheetCountSelectionTemplate();
        // The close hook is attached whenever a wizard view model becomes the DataContext; closing
        // through it returns null, like cancelling.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is PrinterWizardViewModel vm)
            {
                vm.RequestClose = () => Close(null);
            }
        };
        // Closed runs on every close path, so a scan is stopped whether the user completes,
        // cancels or the view model asks to close.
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
