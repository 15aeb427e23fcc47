/*
 * Builds two Avalonia data templates for the sheet-count picker. Each shows a numeric item as text
 * followed by the suffix 장. The two methods build identical templates, one for the list items and
 * one for the selected value.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using welretec.Services;

namespace welretec.Views.Settings
{
public partial class PrinterWizardWindow : Window
{
    private static IDataTemplate CreateSheetCountItemTemplate()
    {
        return new FuncDataTemplate<object>((item, scope) =>
        {
            var text = new TextBlock();
            // A Binding with no Path binds to the data context, which the template sets to the
            // item, so a value of 3 renders as 3장.
            text.Bind(TextBlock.TextProperty, new Binding { StringFormat = "{0}장" });
            return text;
        });
    }

    private static IDataTemplate CreateSheetCountSelectionTemplate()
    {
        // The function runs each time the template builds a control, so every item gets its own
        // TextBlock.
        return new FuncDataTemplate<object>((item, scope) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding { StringFormat = "{0}장" });
            return text;
        });
    }
}
}
