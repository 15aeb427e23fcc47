/*
 * Shows a help-request dialog modally over a parent window and ties the view model's open flag and
 * close callback to that window's lifetime. A second call while the view model is open does
 * nothing. Closes started by the user are refused while a send is running, and Escape goes through
 * the view model's close command.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using welretec.ViewModels.Help;

namespace welretec.Views.Help
{
    public partial class HelpRequestWindow : Window
    {
        /// <summary>
        /// 呼び出し元の Window 参照が無いシナリオ用の Show 入口。MainWindow を親として開きます。
        /// </summary>
        public static Task ShowAsync(HelpRequestViewModel vm)
        {
            var parent = (Avalonia.Application.Current?.ApplicationLifetime
                          as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                          ?.MainWindow;
            return ShowAsync(vm, parent);
        }

        internal static async Task ShowAsync(HelpRequestViewModel vm, Window? parent)
        {
            // Returns without showing anything when no parent exists, for example when the app has
            // no desktop lifetime or main window.
            if (vm.IsOpen || parent is null) return;
            vm.Open();
            try
            {
                var window = new HelpRequestWindow { DataContext = vm };
                vm.RequestClose = () => window.Close();
                await window.ShowDialog(parent);
            }
            finally
            {
                // Runs even if ShowDialog throws, so the view model never keeps a callback to a
                // closed window, and OnWindowClosed always runs.
                vm.RequestClose = null;
                vm.OnWindowClosed();
            }
        }

        // 送信中の手動クローズ（X / Alt+F4）をブロック。
        private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
        {
            if (DataContext is HelpRequestViewModel vm && vm.IsSending
                && e.CloseReason is WindowCloseReason.WindowClosing or WindowCloseReason.Undefined)
            {
                e.Cancel = true;
            }
        }

        private void OnWindowKeyDown(object? sender, KeyEventArgs e)
        {
            // HelpCheckItem (TemplatedControl + Focusable=true) の内側 TextBox にフォーカスが
            // あっても Escape をポップアップ全体の「閉じる」として扱う。
            if (e.Key == Key.Escape && DataContext is HelpRequestViewModel vm)
            {
                vm.CloseCommand.Execute(null);
                // Marks the key handled so the inner TextBox does not also process Escape.
                e.Handled = true;
            }
        }
    }
}
