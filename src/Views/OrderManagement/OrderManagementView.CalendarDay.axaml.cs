/*
 * Builds the visual tree for one calendar day cell in code, with bindings that read properties of
 * the cell's DataContext. A transparent grid catches pointer presses and sends them to
 * CalendarDay_PointerPressed. Inside it, a panel holds two half-width range rectangles, a
 * selection circle and five overlapping day-number texts, and each of these is shown or hidden by
 * its own bound flag. CreateDayText gives the texts shared styling and adds them to the panel in
 * call order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;

namespace welretec.Views.OrderManagement
{
    public partial class OrderManagementView : UserControl
    {
        /// <summary>
        /// One day cell of the calendar; its DataContext is a CalendarDay.
        /// </summary>
        private Control BuildCalendarDay()
        {
            // A fully transparent brush, unlike a null one, makes the whole 40-high cell
            // hit-testable, so a press on its blank area still reaches the handler.
            var root = new Grid
            {
                Height = 40,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
            };
            // Direct plus Bubble routing lets presses on the child shapes and texts bubble up to
            // this one handler.
            root.AddHandler(
                InputElement.PointerPressedEvent,
                new EventHandler<PointerPressedEventArgs>(CalendarDay_PointerPressed),
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var dayPanel = new Panel();
            root.Children.Add(dayPanel);
            // The leading '!' negates IsEmpty, so an empty cell keeps its 40-unit height but draws
            // nothing.
            dayPanel.Bind(Visual.IsVisibleProperty, new Binding("!IsEmpty"));

            // The two star columns split the width equally, so each rectangle can tint only its
            // own half of the cell.
            var rangeGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                Height = 32
            };
            dayPanel.Children.Add(rangeGrid);

            var rangeLeft = new Rectangle();
            rangeGrid.Children.Add(rangeLeft);
            Grid.SetColumn(rangeLeft, 0);
            // The alpha byte 0x14 (20 of 255) makes this a faint translucent tint.
            rangeLeft.Fill = new ImmutableSolidColorBrush(0x14FF6F0Fu);
            rangeLeft.Bind(Visual.IsVisibleProperty, new Binding("ShowLeftBg"));

            var rangeRight = new Rectangle();
            rangeGrid.Children.Add(rangeRight);
            Grid.SetColumn(rangeRight, 1);
            rangeRight.Fill = new ImmutableSolidColorBrush(0x14FF6F0Fu);
            rangeRight.Bind(Visual.IsVisibleProperty, new Binding("ShowRightBg"));

            var selectionCircle = new Ellipse
            {
                Width = 32,
                Height = 32
            };
            dayPanel.Children.Add(selectionCircle);
            // The circle's 32-unit size matches the range grid's height, so it sits exactly over
            // the band. The resource observable updates the fill if Carrot500Brush changes.
            selectionCircle.Bind(Shape.FillProperty, selectionCircle.GetResourceObservable("Carrot500Brush"));
            selectionCircle.HorizontalAlignment = HorizontalAlignment.Center;
            selectionCircle.Bind(Visual.IsVisibleProperty, new Binding("IsEndpoint"));

            // All five texts show DayText in the same spot; CalendarDay makes exactly one of
            // their flags true, so one colour shows.
            var selectedText = CreateDayText(dayPanel);
            selectedText.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFu);
            selectedText.Bind(Visual.IsVisibleProperty, new Binding("ShowWhiteText"));

            var disabledText = CreateDayText(dayPanel);
            disabledText.Foreground = new ImmutableSolidColorBrush(0xFFDCDEE3u);
            disabledText.Bind(Visual.IsVisibleProperty, new Binding("ShowDisabledText"));

            var defaultText = CreateDayText(dayPanel);
            defaultText.Bind(TextBlock.ForegroundProperty, defaultText.GetResourceObservable("Gray900Brush"));
            defaultText.Bind(Visual.IsVisibleProperty, new Binding("ShowNormalText"));

            var sundayText = CreateDayText(dayPanel);
            sundayText.Bind(TextBlock.ForegroundProperty, sundayText.GetResourceObservable("Red700Brush"));
            sundayText.Bind(Visual.IsVisibleProperty, new Binding("ShowRedText"));

            var saturdayText = CreateDayText(dayPanel);
            saturdayText.Foreground = new ImmutableSolidColorBrush(0xFF1B64DAu);
            saturdayText.Bind(Visual.IsVisibleProperty, new Binding("ShowBlueText"));

            return root;
        }

        /// <summary>
        /// Each call adds a new TextBlock to the parent, so a later call stacks its text above the
        /// earlier ones.
        /// </summary>
        private static TextBlock CreateDayText(Panel parent)
        {
            var text = new TextBlock();
            parent.Children.Add(text);
            text.Bind(TextBlock.TextProperty, new Binding("DayText"));
            text.FontSize = 16;
            text.FontWeight = FontWeight.Bold;
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;
            return text;
        }
    }
}
