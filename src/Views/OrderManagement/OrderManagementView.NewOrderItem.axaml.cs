/*
 * Builds the visual for one new order entry in code. It is a two-column grid: the left side shows
 * the title, elapsed time, quantity and discounted total, and the right side is a fixed-width
 * panel with a divider, a two-line label and a blinking dot. CreateBoundText binds the text
 * values, so they resolve against whatever DataContext the returned grid inherits once it is
 * placed. All colours come from FindBrush lookups by resource key.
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
    private Control BuildNewOrderItem()
    {
        Grid grid = new Grid();
        ColumnDefinitions columnDefinitions = new ColumnDefinitions();
        // The star column takes whatever width remains after the auto column, which sizes itself
        // to the 81-wide acceptPanel.
        columnDefinitions.Add(new ColumnDefinition(1.0, GridUnitType.Star));
        columnDefinitions.Add(new ColumnDefinition(0.0, GridUnitType.Auto));
        grid.ColumnDefinitions = columnDefinitions;

        StackPanel infoPanel = new StackPanel { Spacing = 6 };
        Grid.SetColumn(infoPanel, 0);
        grid.Children.Add(infoPanel);

        StackPanel titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        infoPanel.Children.Add(titleRow);
        titleRow.Children.Add(CreateBoundText("Title", null, 18, FontWeight.Bold, "Gray800Brush"));
        titleRow.Children.Add(CreateBoundText("TimeAgo", null, 17, FontWeight.Normal, "Gray600Brush"));

        StackPanel summaryRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        infoPanel.Children.Add(summaryRow);
        // The format appends a literal suffix to the raw number, so a TotalQuantity of 3 renders
        // as "3" followed by that suffix.
        summaryRow.Children.Add(CreateBoundText("TotalQuantity", "{0}개", 18, FontWeight.Bold, "Gray800Brush"));
        summaryRow.Children.Add(new Ellipse
        {
            Width = 4,
            Height = 4,
            Fill = FindBrush("Gray800Brush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        // N0 adds group separators and drops decimals, so 12500 renders as "12,500" followed by
        // the suffix; the separator follows the current culture.
        summaryRow.Children.Add(CreateBoundText("MenuDiscountedTotal", "{0:N0}원", 18, FontWeight.Normal, "Gray800Brush"));

        // A Panel overlays its children, so the divider, label and dot all share this 81-wide
        // area.
        Panel acceptPanel = new Panel { Width = 81 };
        Grid.SetColumn(acceptPanel, 1);
        grid.Children.Add(acceptPanel);

        // A 1-wide border on the left edge, stretched to full height, acts as the vertical divider
        // between the two columns.
        acceptPanel.Children.Add(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 1,
            Background = FindBrush("Gray400Brush"),
            VerticalAlignment = VerticalAlignment.Stretch
        });

        StackPanel acceptLabel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(10, -1, 16, 1)
        };
        acceptPanel.Children.Add(acceptLabel);
        acceptLabel.Children.Add(CreateLabelText("수락"));
        acceptLabel.Children.Add(CreateLabelText("필요"));

        Ellipse indicator = new Ellipse
        {
            Width = 6,
            Height = 6,
            Fill = FindBrush("Carrot500Brush"),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 21, 0)
        };
        // The class only has an effect through a style whose selector matches it.
        indicator.Classes.Add("blink");
        acceptPanel.Children.Add(indicator);

        return grid;
    }

    private TextBlock CreateBoundText(string path, string? stringFormat, double fontSize, FontWeight fontWeight, string brushKey)
    {
        TextBlock textBlock = new TextBlock
        {
            FontSize = fontSize,
            FontWeight = fontWeight,
            Foreground = FindBrush(brushKey),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The binding has no explicit source, so it reads the path from the inherited DataContext.
        Binding binding = new Binding(path);
        // When the format is null, the bound value is shown with default conversion.
        if (stringFormat != null)
        {
            binding.StringFormat = stringFormat;
        }
        textBlock.Bind(TextBlock.TextProperty, binding);
        return textBlock;
    }

    private TextBlock CreateLabelText(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            Foreground = FindBrush("Gray800Brush"),
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }
}
