/*
 * Builds the visual for one notice entry: a panel holding a flat, hand-cursor button that shows
 * the entry's title trimmed to one line, then a one-pixel divider. The button runs the list's
 * open-notice command with the entry itself as parameter, so the content needs a DataContext with
 * a Title and a reachable element named NoticeItems.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace welretec.Views.Home
{
    public partial class HomeView
    {
        private Control BuildNoticeItemContent()
        {
            // Taken from the view so the ElementName lookup below can find NoticeItems; the
            // binding holds it only weakly.
            var nameScope = Avalonia.Controls.NameScope.GetNameScope(this);

            var panel = new StackPanel();

            var row = new Button
            {
                Background = TransparentBrush,
                BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0),
                Padding = new Thickness(0.0, 0.0, 0.0, 0.0),
                Height = 24.0,
                Margin = new Thickness(0.0, 0.0, 0.0, 16.0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            row.Classes.Add("noticeRow");
            // Reaches the command through NoticeItems' DataContext, because this row's own
            // DataContext is the notice entry.
            row.Bind(Button.CommandProperty, new Binding("DataContext.NoticeList.OpenNoticeCommand")
            {
                ElementName = "NoticeItems",
                NameScope = new WeakReference<INameScope?>(nameScope)
            });
            // An empty path passes the row's DataContext, the entry, as parameter.
            row.Bind(Button.CommandParameterProperty, new Binding());

            var title = new TextBlock();
            row.Content = title;
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontSize = 16.0;
            title.LetterSpacing = -0.16;
            // A missing or non-brush resource leaves Foreground null.
            title.Foreground = this.FindResource("Gray900Brush") as IBrush;
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            panel.Children.Add(row);

            var divider = new Border();
            divider.Classes.Add("noticeDivider");
            divider.Background = this.FindResource("Divider2Brush") as IBrush;
            divider.Height = 1.0;
            divider.Margin = new Thickness(0.0, 0.0, 0.0, 18.0);

            panel.Children.Add(divider);

            return panel;
        }
    }
}
