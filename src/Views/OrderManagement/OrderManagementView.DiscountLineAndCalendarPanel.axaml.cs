/*
 * Builds, in code rather than markup, a discount line row whose text, subtitle and badge come from
 * bindings, and a seven-column panel. The row builder resolves its brushes from the view's
 * resources when it is called, so those resources must be reachable from this control by then.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace welretec.Views.OrderManagement
{
    public partial class OrderManagementView : UserControl
    {
        /// <summary>
        /// Every binding here resolves against the row's inherited DataContext, so the item must
        /// expose Label, SubLabel, HasSubLabel, HasBadge, BadgeText and AmountText (DiscountLine).
        /// </summary>
        private Control BuildDiscountLineRow()
        {
            // The star column takes the remaining width for the label group, and the Auto column
            // sizes to the amount, keeping it flush right.
            var grid = new Grid
            {
                Margin = new Thickness(20, 12, 20, 12),
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };

            var leftPanel = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetColumn(leftPanel, 0);
            grid.Children.Add(leftPanel);

            // If the Gray700Brush resource is missing or is not a brush, the `as` cast yields null
            // and the text falls back to its default foreground.
            var titleText = new TextBlock
            {
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = this.FindResource("Gray700Brush") as IBrush
            };
            // A Label of "Soup" shows as "- Soup".
            titleText.Bind(TextBlock.TextProperty, new Binding("Label") { StringFormat = "- {0}" });
            leftPanel.Children.Add(titleText);

            var subtitleText = new TextBlock
            {
                FontSize = 16,
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = this.FindResource("Gray700Brush") as IBrush
            };
            subtitleText.Bind(TextBlock.TextProperty, new Binding("SubLabel"));
            // A hidden subtitle is left out of the horizontal layout, so its 4-pixel left margin
            // leaves no gap.
            subtitleText.Bind(Visual.IsVisibleProperty, new Binding("HasSubLabel"));
            leftPanel.Children.Add(subtitleText);

            var badge = new Border
            {
                Margin = new Thickness(6, 0, 0, 0),
                Background = this.FindResource("BadgeInformativeWeakBrush") as IBrush,
                CornerRadius = new CornerRadius(4, 4, 4, 4),
                Padding = new Thickness(6, 3, 6, 3),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The badge border, not just its text, is hidden, so an empty badge shows no
            // background or padding.
            badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
            leftPanel.Children.Add(badge);

            var badgeText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = this.FindResource("BadgeInformativeContrastBrush") as IBrush
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
            badgeText.Classes.Add("t1Regular");
            badge.Child = badgeText;

            var valueText = new TextBlock
            {
                FontSize = 16,
                Foreground = this.FindResource("Gray900Brush") as IBrush,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // Column 1 is the Auto column, so the amount never shrinks to fit the label.
            Grid.SetColumn(valueText, 1);
            valueText.Bind(TextBlock.TextProperty, new Binding("AmountText"));
            grid.Children.Add(valueText);

            return grid;
        }

        private static Panel BuildSevenColumnPanel()
        {
            var panel = new UniformGrid();
            // Template priority lets any local value set later on the panel override the seven
            // columns. UniformGrid gives every column the same width and fills children left to
            // right, row by row.
            panel.SetValue(UniformGrid.ColumnsProperty, 7, BindingPriority.Template);
            return panel;
        }
    }
}
