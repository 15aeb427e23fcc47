/*
 * Builds the visual tree for one entry of the printer wizard's device list in code, and exposes it
 * as a data template. Each time the template runs, BuildDeviceItem creates a button that wraps a
 * card. The card's text, badge visibility and style classes are all bound by property name to the
 * item's data context. CreateBadge wraps each label in a rounded, padded border. A click sends the
 * item itself to a selection command found on the enclosing ItemsControl's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using welretec.ViewModels.Settings;

namespace welretec.Views.Settings;

public partial class PrinterWizardWindow : Window
{
    /// <summary>
    /// 프린터 목록의 각 장치 카드를 만드는 템플릿.
    /// </summary>
    public static IDataTemplate DeviceItemTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildDeviceItem());

    /// <summary>
    /// Each call builds a fresh tree, so no controls are shared between list entries. The template
    /// ignores both of its arguments, so all data reaches the card through bindings resolved
    /// against the entry's DataContext.
    /// </summary>
    private static Control BuildDeviceItem()
    {
        // The brush's alpha byte is zero, so the button draws no fill of its own. Zero border and
        // padding let the card cover the whole button.
        var button = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Classes.Add("deviceItem");
        // When IsSelectable is false the button is disabled, so the entry cannot be clicked and
        // the command is not run.
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsSelectable"));
        // The command belongs to the list's view model, not the item. The binding therefore climbs
        // to the nearest ItemsControl ancestor and reads SelectDeviceCommand from that ancestor's
        // DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectDeviceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        });
        // An empty binding passes the entry's own DataContext, so the command receives the device
        // that was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var card = new Border();
        card.Classes.Add("deviceCard");
        // These two classes are toggled independently, so a card whose IsSelected and IsDimmed are
        // both true carries both classes.
        card.BindClass("deviceCardSelected", new Binding("IsSelected"), null);
        card.BindClass("deviceCardDimmed", new Binding("IsDimmed"), null);
        button.Content = card;

        // Column 0 takes the remaining width for the badge row, while column 1 sizes itself to the
        // right-hand status badge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
        };
        card.Child = grid;

        var info = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
        };
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var title = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF212124u),
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        info.Children.Add(title);

        // 포트 이름
        var portText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF868B94u),
        };
        portText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // This badge has no visibility binding, so it always shows the grey box, even when Name is
        // empty.
        info.Children.Add(CreateBadge(0xFFEAEBEEu, new Thickness(6, 2, 6, 2), portText));

        // 가상 포트
        var virtualBadge = CreateBadge(0xFFFEE2E2u, new Thickness(6, 2, 6, 2), new TextBlock
        {
            Text = "가상 포트 · 실물 아님",
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFFDC2626u),
        });
        // Like the warning and Bluetooth badges below, this badge takes up space in the row only
        // while its bound flag is true.
        virtualBadge.Bind(Visual.IsVisibleProperty, new Binding("IsVirtualComPort"));
        info.Children.Add(virtualBadge);

        // 경고
        var warningText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFFFF6F0Fu),
        };
        warningText.Bind(TextBlock.TextProperty, new Binding("ModelHintLabel"));
        var warningBadge = CreateBadge(0xFFFFF3E8u, new Thickness(6, 2, 6, 2), warningText);
        warningBadge.Bind(Visual.IsVisibleProperty, new Binding("ShowModelHint"));
        info.Children.Add(warningBadge);

        // 블루투스
        var bluetoothBadge = CreateBadge(0xFFE8F3FFu, new Thickness(6, 2, 6, 2), new TextBlock
        {
            Text = "블루투스",
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF1B64DAu),
        });
        bluetoothBadge.Bind(Visual.IsVisibleProperty, new Binding("IsBluetooth"));
        info.Children.Add(bluetoothBadge);

        // 오른쪽 상태 표시
        var warningStatusText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFFFF6F0Fu),
        };
        warningStatusText.Bind(TextBlock.TextProperty, new Binding("OccupiedLabel"));
        var warningStatus = CreateBadge(0xFFFFF3E8u, new Thickness(8, 3, 8, 3), warningStatusText);
        // Both status badges share column 1 and overlap, so IsOccupied and
        // ShowRecommendation should not both be true.
        Grid.SetColumn(warningStatus, 1);
        warningStatus.Bind(Visual.IsVisibleProperty, new Binding("IsOccupied"));
        grid.Children.Add(warningStatus);

        var neutralStatusText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF868B94u),
        };
        neutralStatusText.Bind(TextBlock.TextProperty, new Binding("RecommendationLabel"));
        var neutralStatus = CreateBadge(0xFFEAEBEEu, new Thickness(8, 3, 8, 3), neutralStatusText);
        Grid.SetColumn(neutralStatus, 1);
        neutralStatus.Bind(Visual.IsVisibleProperty, new Binding("ShowRecommendation"));
        grid.Children.Add(neutralStatus);

        return button;
    }

    /// <summary>
    /// Every badge shares the 4-pixel corner radius and vertical centring, and only the background
    /// and padding vary. A control can have just one parent, so each call needs its own new content
    /// control.
    /// </summary>
    private static Border CreateBadge(uint background, Thickness padding, Control content)
    {
        return new Border
        {
            Background = new ImmutableSolidColorBrush(background),
            CornerRadius = new CornerRadius(4),
            Padding = padding,
            VerticalAlignment = VerticalAlignment.Center,
            Child = content,
        };
    }
}
