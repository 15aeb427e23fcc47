/*
 * Builds in code the visual tree for one menu item row: a four-column grid with a thumbnail, the
 * name, a price column and a status chip group, then a one-pixel divider below it. Every shown
 * value comes from a binding against the row's DataContext, so the returned panel holds no item
 * data of its own. That DataContext must expose ImageSource, Name, the price texts,
 * HasValidDiscount, the three status flags, StatusGroupName and ChangeStatusCommand. Brushes are
 * resolved from application resources through FindBrush while the row is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using welretec.ViewModels.MenuManagement;

namespace welretec.Views.MenuManagement;

public partial class MenuManagementView : UserControl
{
    /// <summary>
    /// Yields null instead of throwing when there is no current Application, the key is absent, or
    /// the resource is not an IBrush.
    /// </summary>
    private static IBrush? FindBrush(string key) => Application.Current?.FindResource(key) as IBrush;

    private static StackPanel BuildMenuItemRow()
    {
        var row = new StackPanel();

        // Columns hold, in order, the thumbnail, the name (taking all leftover width), the price
        // panel and the status border.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(0, 16, 0, 16)
        };
        row.Children.Add(grid);

        var thumbnail = new Image
        {
            Width = 58,
            Height = 58,
            Stretch = Stretch.UniformToFill
        };
        Grid.SetColumn(thumbnail, 0);
        // Hides the image when ImageSource is null, so the Auto column collapses instead of leaving
        // a 58px gap.
        thumbnail.Bind(Visual.IsVisibleProperty, new Binding("ImageSource") { Converter = ObjectConverters.IsNotNull });
        thumbnail.Bind(Image.SourceProperty, new Binding("ImageSource"));
        grid.Children.Add(thumbnail);

        var name = new TextBlock
        {
            Margin = new Thickness(16, 0, 0, 0),
            FontSize = 16,
            FontWeight = FontWeight.Normal,
            Foreground = FindBrush("Gray900Brush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        // The fixed 120 width lets the Auto column end at the same size in every row, so prices
        // line up whatever their text length.
        var pricePanel = new StackPanel
        {
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(pricePanel, 2);
        grid.Children.Add(pricePanel);

        var discountPanel = new StackPanel();
        // This panel and the plain price below must stay mutually exclusive. "!HasValidDiscount" is
        // the negated binding of the same flag.
        discountPanel.Bind(Visual.IsVisibleProperty, new Binding("HasValidDiscount"));
        pricePanel.Children.Add(discountPanel);

        var discountRate = new Run { Foreground = FindBrush("Carrot500Brush") };
        discountRate.Bind(Run.TextProperty, new Binding("DiscountPercentText"));
        var discountedPrice = new Run { Foreground = FindBrush("Gray900Brush") };
        discountedPrice.Bind(Run.TextProperty, new Binding("DiscountedPriceText"));

        // Puts the rate and the discounted price on one line as separate Runs, so each can have
        // its own foreground.
        var discountText = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Right,
            Inlines = new InlineCollection
            {
                discountRate,
                " ",
                new Run { Text = " " },
                " ",
                discountedPrice
            }
        };
        discountPanel.Children.Add(discountText);

        // Sits under the discounted line, smaller and grayer, and is shown only while the discount
        // panel is visible.
        var originalPrice = new TextBlock
        {
            FontSize = 14,
            Foreground = FindBrush("Gray600Brush"),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        originalPrice.Bind(TextBlock.TextProperty, new Binding("OriginalPriceText"));
        discountPanel.Children.Add(originalPrice);

        var price = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Foreground = FindBrush("Gray900Brush"),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        price.Bind(Visual.IsVisibleProperty, new Binding("!HasValidDiscount"));
        price.Bind(TextBlock.TextProperty, new Binding("PriceText"));
        pricePanel.Children.Add(price);

        // Chip order is open, sold out, hidden; each chip is checked by its own flag on the item.
        var statusChips = new StackPanel { Orientation = Orientation.Horizontal };
        statusChips.Children.Add(CreateStatusChip("판매중", "IsOpen", "Open"));
        statusChips.Children.Add(CreateStatusChip("품절", "IsSoldOut", "SoldOut"));
        statusChips.Children.Add(CreateStatusChip("메뉴숨김", "IsClose", "Close"));

        var statusBorder = new Border
        {
            Margin = new Thickness(20, 0, 0, 0),
            BorderBrush = FindBrush("Gray300Brush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            Child = statusChips
        };
        Grid.SetColumn(statusBorder, 3);
        grid.Children.Add(statusBorder);

        var divider = new Border
        {
            Background = FindBrush("Divider2Brush"),
            Height = 1
        };
        // Added to the outer panel rather than the grid, so it spans the full row under all four
        // columns.
        row.Children.Add(divider);

        return row;
    }

    /// <summary>
    /// content is the label, checkedPath names the boolean that checks the chip, and status is sent
    /// as the command parameter.
    /// </summary>
    private static RadioButton CreateStatusChip(string content, string checkedPath, string status)
    {
        var chip = new RadioButton
        {
            Content = content,
            CommandParameter = status
        };
        chip.Classes.Add("statusChip");
        // Binding the group name per item keeps the three chips of one row exclusive, without
        // unchecking chips in other rows, as long as each item supplies a distinct
        // StatusGroupName.
        chip.Bind(RadioButton.GroupNameProperty, new Binding("StatusGroupName"));
        // OneWay, so a click never writes into IsOpen, IsSoldOut or IsClose; the click reaches the
        // view model only through ChangeStatusCommand.
        chip.Bind(RadioButton.IsCheckedProperty, new Binding(checkedPath) { Mode = BindingMode.OneWay });
        chip.Bind(Button.CommandProperty, new Binding("ChangeStatusCommand"));
        return chip;
    }
}
