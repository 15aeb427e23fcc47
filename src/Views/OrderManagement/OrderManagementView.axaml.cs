using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using welretec.Models;
using welretec.ViewModels.OrderManagement;
using Path = Avalonia.Controls.Shapes.Path;

namespace welretec.Views.OrderManagement
{
    public partial class OrderManagementView : UserControl
    {
        // 화살표 클릭 시 200px 이동
        private const double ScrollStepPx = 200;

        // 완료 탭의 ScrollViewer 참조 (LayoutUpdated로 지연 획득)
        private ScrollViewer? _finishedSv;

        // 화살표 색상 정적 캐시 (표준 Brush - 화살표 갱신 시 재사용)
        private static readonly IBrush ChevronCanScrollBrush = Brushes.White;
        private static readonly IBrush ChevronBoundaryBrush = new SolidColorBrush(Color.Parse("#D1D3D8"));

        public OrderManagementView()
        {
            // The card themes go into Resources before the XAML that refers to them is loaded.
            InitializeOrderCardThemes();
            InitializeComponent();

            // The list, discount-line and calendar templates are built in code, each in its partial file.
            NewOrdersList.ItemTemplate = new FuncDataTemplate<Order>((_, _) => BuildNewOrderItem());
            InProgressList.ItemTemplate = new FuncDataTemplate<Order>((_, _) => BuildInProgressOrderItem());
            FinishedListBox.ItemTemplate = new FuncDataTemplate<Order>((_, _) => BuildFinishedOrderItem());
            DiscountLinesControl.ItemTemplate = new FuncDataTemplate<DiscountLine>((_, _) => BuildDiscountLineRow());
            CalendarDaysControl.ItemsPanel = new FuncTemplate<Panel?>(BuildSevenColumnPanel);
            CalendarDaysControl.ItemTemplate = new FuncDataTemplate<CalendarDay>((_, _) => BuildCalendarDay());

            // A reload empties and refills the ongoing lists, which drops their selection, and the
            // one-way binding does not push the unchanged SelectedOrder again, so it is put back
            // once the refill is done.
            NewOrdersList.Items.CollectionChanged += (_, _) => Dispatcher.UIThread.Post(() => RestoreSelection(NewOrdersList));
            InProgressList.Items.CollectionChanged += (_, _) => Dispatcher.UIThread.Post(() => RestoreSelection(InProgressList));

            // 상세 ScrollViewer 변경 → 화살표 자동 갱신
            if (OrderDetailScrollViewer != null)
            {
                OrderDetailScrollViewer.PropertyChanged += OrderDetailScrollViewer_PropertyChanged;
                // Also refresh on resize, so the arrows stay correct when the pane changes size.
                OrderDetailScrollViewer.SizeChanged += (_, _) => UpdateDetailArrows();
            }

            // 진행중 ScrollViewer 변경 → 가시성+chevron 갱신
            if (OngoingScrollViewer != null)
            {
                OngoingScrollViewer.PropertyChanged += OngoingScrollViewer_PropertyChanged;
                OngoingScrollViewer.SizeChanged += (_, _) => UpdateOngoingArrows();
            }

            // 완료 ScrollViewer - 템플릿 적용이 지연되어 즉시 못 찾음
            // → LayoutUpdated 첫 레이아웃 시 시도
            if (FinishedListBox != null)
            {
                // The handler is declared first so the lambda can refer to itself and unsubscribe.
                // It runs on every layout pass until the inner ScrollViewer is found.
                EventHandler? layoutHandler = null;
                layoutHandler = (_, _) =>
                {
                    if (HookFinishedScrollViewer())
                        FinishedListBox.LayoutUpdated -= layoutHandler;
                };
                FinishedListBox.LayoutUpdated += layoutHandler;
            }
        }

        private void OrderDetailScrollViewer_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == ScrollViewer.ExtentProperty
                || e.Property == ScrollViewer.ViewportProperty
                || e.Property == ScrollViewer.OffsetProperty)
            {
                UpdateDetailArrows();
            }
        }

        private void UpdateDetailArrows()
        {
            if (OrderDetailScrollViewer == null || OrderDetailScrollArrows == null) return;

            var sv = OrderDetailScrollViewer;
            // Arrows appear only when content exceeds the viewport by more than half a pixel, so
            // rounding doesn't show them when the content just fits.
            var overflow = sv.Extent.Height > sv.Viewport.Height + 0.5;

            // 상세 정보용 화살표만 갱신, 독립 컨트롤
            // 진행중/완료 목록 화살표와 간섭 없음
            OrderDetailScrollArrows.IsVisible = overflow;
            UpdateChevronColors(sv, DetailUpChevron, DetailDownChevron);
        }

        private void OngoingScrollViewer_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == ScrollViewer.ExtentProperty
                || e.Property == ScrollViewer.ViewportProperty
                || e.Property == ScrollViewer.OffsetProperty)
            {
                UpdateOngoingArrows();
            }
        }

        private void UpdateOngoingArrows()
        {
            if (OngoingScrollViewer == null || OngoingPageButtons == null) return;

            var sv = OngoingScrollViewer;
            var overflow = sv.Extent.Height > sv.Viewport.Height + 0.5;

            // 내용이 넘칠 때만 화살표 표시
            OngoingPageButtons.IsVisible = overflow;

            // chevron 색: 위/아래로 이동 가능한 경우 밝게/회색
            UpdateChevronColors(sv, OngoingUpChevron, OngoingDownChevron);
        }

        // 컨테이너 템플릿 적용이 지연되어 생성자에서 찾지 못 함.
        // 첫 LayoutUpdated 시 LB 내부 ScrollViewer 찾아 PropertyChanged 핸들러 부착.
        private bool HookFinishedScrollViewer()
        {
            // Returning early on later calls keeps a second PropertyChanged handler from being
            // attached.
            if (_finishedSv != null) return true;
            if (FinishedListBox == null) return false;

            // Takes the first ScrollViewer in the ListBox's visual tree as the list's own
            // scroller.
            var sv = FinishedListBox.GetVisualDescendants()
                                    .OfType<ScrollViewer>()
                                    .FirstOrDefault();
            if (sv == null) return false;

            _finishedSv = sv;
            sv.PropertyChanged += (_, e) =>
            {
                if (e.Property == ScrollViewer.ExtentProperty
                    || e.Property == ScrollViewer.ViewportProperty
                    || e.Property == ScrollViewer.OffsetProperty)
                {
                    UpdateFinishedArrows();
                }
            };
            // 부착 시점 상태로 즉시 한 번 갱신
            UpdateFinishedArrows();
            return true;
        }

        private void UpdateFinishedArrows()
        {
            if (_finishedSv == null) return;
            // For the finished list only the chevron colors change; the arrow visibility is not
            // toggled here.
            UpdateChevronColors(_finishedSv, FinishedUpChevron, FinishedDownChevron);
        }

        // 공통: chevron 색 갱신
        private static void UpdateChevronColors(ScrollViewer sv, Path? up, Path? down)
        {
            var canScrollUp = sv.Offset.Y > 0.5;
            // The 0.5 tolerance absorbs fractional layout sizes. With extent 1000, viewport 400
            // and offset 599.7, the list counts as being at the bottom, so the down chevron dims.
            var canScrollDown = sv.Offset.Y < sv.Extent.Height - sv.Viewport.Height - 0.5;

            if (up != null)
                up.Fill = canScrollUp
                    ? ChevronCanScrollBrush
                    : ChevronBoundaryBrush;
            if (down != null)
                down.Fill = canScrollDown
                    ? ChevronCanScrollBrush
                    : ChevronBoundaryBrush;
        }

        // ListBox 선택 변경 → ViewModel.SelectedOrder 동기화
        private void OrderList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // A selection change with nothing added, such as a pure deselection, leaves the
            // ViewModel's selected order as it was.
            if (e.AddedItems.Count == 0) return;
            if (e.AddedItems[0] is not Order order) return;
            if (DataContext is not OrderManagementViewModel vm) return;
            // Assigns only when a different instance is picked, so re-selecting the current order
            // does not set it again.
            if (!ReferenceEquals(vm.SelectedOrder, order))
                vm.SelectedOrder = order;
        }

        private void RestoreSelection(ListBox list)
        {
            if (list.SelectedItem == null
                && DataContext is OrderManagementViewModel { SelectedOrder: { } order }
                && list.Items.Contains(order))
                list.SetCurrentValue(SelectingItemsControl.SelectedItemProperty, order);
        }

        // 화살표 버튼 - ScrollStepPx 만큼 위/아래로 스크롤
        private void OngoingScrollUp_Click(object? sender, RoutedEventArgs e)
            => ScrollBy(OngoingScrollViewer, -ScrollStepPx);

        private void OngoingScrollDown_Click(object? sender, RoutedEventArgs e)
            => ScrollBy(OngoingScrollViewer, ScrollStepPx);

        /// <summary>
        /// The ListBox overload searches the visual tree for the ScrollViewer on every click.
        /// </summary>
        private void FinishedScrollUp_Click(object? sender, RoutedEventArgs e)
            => ScrollBy(FinishedListBox, -ScrollStepPx);

        private void FinishedScrollDown_Click(object? sender, RoutedEventArgs e)
            => ScrollBy(FinishedListBox, ScrollStepPx);

        private void DetailScrollUp_Click(object? sender, RoutedEventArgs e)
            => ScrollBy(OrderDetailScrollViewer, -ScrollStepPx);

        private void DetailScrollDown_Click(object? sender, RoutedEventArgs e)
            => ScrollBy(OrderDetailScrollViewer, ScrollStepPx);

        // 주문 날짜 선택 오버레이 - 외부 클릭 → 닫기
        private void CalendarOverlay_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Any press on the overlay closes the calendar. Presses on the card itself are stopped
            // in CalendarCard_PointerPressed.
            if (DataContext is OrderManagementViewModel vm) vm.CloseCalendarCommand.Execute(null);
        }

        // 카드 클릭이 오버레이까지 전파되어 닫히는 것 방지
        private void CalendarCard_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            e.Handled = true;
        }

        // 전화번호 다이얼로그 - 배경 어두운 화면 클릭 시 닫기
        private void PhoneDialogDim_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is OrderManagementViewModel vm) vm.ClosePhoneDialogCommand.Execute(null);
        }

        // 날짜 셀 클릭 → ViewModel.SelectCalendarDay 호출
        private void CalendarDay_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Acts only when the pressed cell's DataContext is a CalendarDay.
            if (sender is Grid cell
                && cell.DataContext is CalendarDay day
                && DataContext is OrderManagementViewModel vm)
            {
                vm.SelectCalendarDay(day);
            }
        }

        // ListBox 내부 ScrollViewer를 찾아 Y offset 변경
        private static void ScrollBy(ListBox? listBox, double deltaPx)
        {
            if (listBox == null) return;
            // If the template has not produced a ScrollViewer yet, the click does nothing.
            var sv = listBox.GetVisualDescendants()
                            .OfType<ScrollViewer>()
                            .FirstOrDefault();
            if (sv == null) return;
            ScrollBy(sv, deltaPx);
        }
        private static void ScrollBy(ScrollViewer? sv, double deltaPx)
        {
            if (sv == null) return;
            // Clamps the target to [0, maxY]. With extent 1000 and viewport 400, maxY is 600, so a
            // step down from 500 stops at 600 and a step up from 100 stops at 0. If the content is
            // shorter than the viewport, maxY is 0 and the offset stays at 0.
            var maxY = Math.Max(0, sv.Extent.Height - sv.Viewport.Height);
            var newY = Math.Max(0, Math.Min(maxY, sv.Offset.Y + deltaPx));
            sv.Offset = sv.Offset.WithY(newY);
        }
    }
}
