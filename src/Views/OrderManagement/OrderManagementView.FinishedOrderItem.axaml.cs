/*
 * Builds in code the control for one finished order: a vertical stack with a header row holding
 * the order number, order time text and a red cancel badge, then a title line and a menu summary.
 * All text and the badge visibility are bound by property name to the inherited DataContext, so
 * the returned control works only where that context exposes OrderNumber, OrderedAtText,
 * IsCanceled, Title and MenuSummary. Brushes are looked up once, at build time, through FindBrush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace welretec.Views.OrderManagement;

/// <summary>
///     주문관리 뷰
/// </summary>
public partial class OrderManagementView : UserControl
{
    /// <summary>
    /// Returns null when the key is missing or the resource is not a brush, and that null is
    /// assigned as is.
    /// </summary>
    private IBrush? FindBrush(string key) => this.FindResource(key) as IBrush;

    private Control BuildFinishedOrderItem()
    {
        var root = new StackPanel
        {
            Spacing = 6,
        };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        root.Children.Add(header);

        var title = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("OrderNumber"),
        };
        title.Classes.Add("t7Bold");
        // Set as a local value after the class is added, so it overrides any foreground from the
        // class style.
        title.Foreground = FindBrush("Gray900Brush");
        header.Children.Add(title);

        var subtitle = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("OrderedAtText"),
            FontSize = 17,
            Foreground = FindBrush("Gray700Brush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        header.Children.Add(subtitle);

        var cancelBadge = new Border
        {
            Background = FindBrush("Red700Brush"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 4, 6, 4),
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsCanceled"),
        };
        var cancelText = new TextBlock
        {
            Text = "취소",
        };
        cancelText.Classes.Add("t1Regular");
        cancelText.Foreground = FindBrush("Gray00Brush");
        cancelText.VerticalAlignment = VerticalAlignment.Center;
        cancelBadge.Child = cancelText;
        header.Children.Add(cancelBadge);

        var primary = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Title"),
        };
        primary.Classes.Add("t6Bold");
        primary.Foreground = FindBrush("Gray900Brush");
        root.Children.Add(primary);

        var detail = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("MenuSummary"),
        };
        detail.Classes.Add("t4Regular");
        detail.Foreground = FindBrush("Gray900Brush");
        // Long summaries are cut at the available width and end with an ellipsis.
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        root.Children.Add(detail);

        return root;
    }
}
