/*
 * Builds, in code rather than markup, the visual tree for one in-progress order row as a
 * two-column grid: order details on the left, and a time label and value on the right. Each text
 * goes through CreateBoundText, which binds Text to a property path on the inherited DataContext
 * and takes a brush resource looked up on this view. Brushes are looked up once, when the row is
 * built, while the text values follow the bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace welretec.Views.OrderManagement;

public partial class OrderManagementView : UserControl
{
    private Control BuildInProgressOrderItem()
    {
        // The star column takes whatever width remains, and the auto column sizes to its content,
        // which is the fixed 81-wide status area, so the info side shrinks first when space is
        // tight.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            }
        };

        // Left column: title, time, item count and total amount
        var infoPanel = new StackPanel { Spacing = 6 };
        Grid.SetColumn(infoPanel, 0);
        root.Children.Add(infoPanel);

        var headerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        infoPanel.Children.Add(headerPanel);

        var titleText = CreateBoundText("Title", 18, "Gray800Brush");
        titleText.FontWeight = FontWeight.Bold;
        titleText.VerticalAlignment = VerticalAlignment.Center;
        headerPanel.Children.Add(titleText);

        var timeText = CreateBoundText("TimeAgo", 17, "Gray600Brush");
        timeText.VerticalAlignment = VerticalAlignment.Center;
        headerPanel.Children.Add(timeText);

        var summaryPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        infoPanel.Children.Add(summaryPanel);

        // The binding's StringFormat puts the bound count in front of a fixed suffix, so a
        // TotalQuantity of 3 renders as "3개".
        var itemCountText = CreateBoundText("TotalQuantity", 18, "Gray800Brush", "{0}개");
        itemCountText.FontWeight = FontWeight.Bold;
        itemCountText.VerticalAlignment = VerticalAlignment.Center;
        summaryPanel.Children.Add(itemCountText);

        var separatorDot = new Ellipse
        {
            Width = 4,
            Height = 4,
            Fill = this.FindResource("Gray800Brush") as IBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        summaryPanel.Children.Add(separatorDot);

        // N0 groups thousands and drops decimals using the current culture, so 12500 renders as
        // "12,500원" in a culture that groups with commas.
        var totalAmountText = CreateBoundText("MenuDiscountedTotal", 18, "Gray800Brush", "{0:N0}원");
        totalAmountText.VerticalAlignment = VerticalAlignment.Center;
        summaryPanel.Children.Add(totalAmountText);

        // Right column: status label and value
        var statusArea = new Panel { Width = 81 };
        Grid.SetColumn(statusArea, 1);
        root.Children.Add(statusArea);

        // A Panel stacks its children in the same space, so this line sits at the left edge,
        // separating the columns over the full row height, while the status text is centred on top
        // of it.
        var divider = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 1,
            Background = this.FindResource("Gray400Brush") as IBrush,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        statusArea.Children.Add(divider);

        var statusPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        statusArea.Children.Add(statusPanel);

        var statusLabelText = CreateBoundText("TimeLabel", 14, "Gray800Brush");
        statusLabelText.HorizontalAlignment = HorizontalAlignment.Center;
        statusPanel.Children.Add(statusLabelText);

        var statusValueText = CreateBoundText("RemainingTimeText", 20, "Gray900Brush");
        statusValueText.FontWeight = FontWeight.Bold;
        statusValueText.HorizontalAlignment = HorizontalAlignment.Center;
        // Two text blocks show the same value and differ only in brush; the "!" negation keeps
        // exactly one visible, so IsOverdue switches the colour without rebinding Foreground.
        statusValueText.Bind(Visual.IsVisibleProperty, new Binding("!IsOverdue"));
        statusPanel.Children.Add(statusValueText);

        // Same path and size as the text above, but in the highlight brush, shown only while
        // IsOverdue is true.
        var highlightedValueText = CreateBoundText("RemainingTimeText", 20, "Carrot500Brush");
        highlightedValueText.FontWeight = FontWeight.Bold;
        highlightedValueText.HorizontalAlignment = HorizontalAlignment.Center;
        highlightedValueText.Bind(Visual.IsVisibleProperty, new Binding("IsOverdue"));
        statusPanel.Children.Add(highlightedValueText);

        return root;
    }

    /// <summary>
    /// Creates a TextBlock with a fixed size and resource brush, and binds its Text to the given
    /// path without an explicit source, so the value resolves against the DataContext the block
    /// inherits.
    /// </summary>
    private TextBlock CreateBoundText(string path, double fontSize, string brushKey, string? stringFormat = null)
    {
        var textBlock = new TextBlock
        {
            FontSize = fontSize,
            Foreground = this.FindResource(brushKey) as IBrush
        };
        var binding = new Binding(path);
        // With no format, the bound value is shown as its plain text conversion.
        if (stringFormat != null)
        {
            binding.StringFormat = stringFormat;
        }
        textBlock.Bind(TextBlock.TextProperty, binding);
        return textBlock;
    }
}
