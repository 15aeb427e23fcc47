/*
 * Runs the two scroll areas of a menu-management screen: a horizontal category strip with left and
 * right page buttons and edge fades, and a vertical menu list with up and down buttons whose
 * chevrons dim at either end. While the view is attached, it listens to its view model's property
 * changes and category collection changes, and each change posts a deferred pass that scrolls the
 * selected category into view. Changes to a scroll viewer's extent, viewport or offset recompute
 * which arrows show. All category scrolling goes through one clamping setter that reports whether
 * the offset moved, so the wheel handler marks an event handled only when it scrolled.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using welretec.ViewModels.MenuManagement;

namespace welretec.Views.MenuManagement
{
    public partial class MenuManagementView : UserControl
    {
        /// <summary>
        /// A page button moves 80% of the visible width, so some items from the previous page stay
        /// in view; a 500px viewport scrolls 400px.
        /// </summary>
        private const double PageRatio = 0.8;
        /// <summary>
        /// Pixels moved per wheel notch on the category strip.
        /// </summary>
        private const double WheelStepPx = 100;
        /// <summary>
        /// Margin kept between a scrolled-into-view category and the viewport edge, so the item
        /// does not sit flush against an arrow or fade.
        /// </summary>
        public const double EdgePadPx = 72;
        /// <summary>
        /// Offsets within half a pixel of an end count as at that end, so layout rounding cannot
        /// leave an arrow showing when nothing is left to scroll.
        /// </summary>
        private const double Tolerance = 0.5;
        /// <summary>
        /// Fixed distance each menu up or down button scrolls, independent of viewport height.
        /// </summary>
        private const double MenuScrollStepPx = 200;

        /// <summary>
        /// White chevrons mean the menu can scroll that way; the grey brush marks an end that is
        /// already reached.
        /// </summary>
        private static readonly IBrush ChevronCanScrollBrush = Brushes.White;
        private static readonly IBrush ChevronBoundaryBrush = new SolidColorBrush(
            Color.Parse("#D1D3D8"), 1.0);

        /// <summary>
        /// The view model instance that currently holds this view's handlers, kept so they can be
        /// removed from that same instance later.
        /// </summary>
        private MenuManagementViewModel? _vm;

        public MenuManagementView()
        {
            InitializeComponent();
            MenuItemsControl.ItemTemplate = new FuncDataTemplate<MenuItemViewModel>((_, _) => BuildMenuItemRow());

            if (CategoryScrollViewer is not null)
            {
                // With handledEventsToo false, wheel events already handled by a child never reach
                // this handler.
                CategoryScrollViewer.AddHandler(
                    PointerWheelChangedEvent,
                    CategoryScrollViewer_PointerWheelChanged,
                    RoutingStrategies.Bubble,
                    handledEventsToo: false);
                CategoryScrollViewer.PropertyChanged += CategoryScrollViewer_PropertyChanged;
                CategoryScrollViewer.SizeChanged += (_, _) => UpdateCategoryArrows();
            }

            if (MenuScrollViewer is not null)
            {
                MenuScrollViewer.PropertyChanged += MenuScrollViewer_PropertyChanged;
                MenuScrollViewer.SizeChanged += (_, _) => UpdateMenuArrows();
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            AttachViewModel(DataContext as MenuManagementViewModel);
            UpdateCategoryArrows();
            ScrollSelectedCategoryIntoView();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Unsubscribing on detach stops the view model's events from referencing and updating
            // a view that is no longer shown.
            AttachViewModel(null);
            base.OnDetachedFromVisualTree(e);
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            AttachViewModel(DataContext as MenuManagementViewModel);
            ScrollSelectedCategoryIntoView();
        }

        private void AttachViewModel(MenuManagementViewModel? vm)
        {
            // Attach and DataContext changes both call this, so the same instance returns early
            // rather than subscribing twice.
            if (ReferenceEquals(_vm, vm))
                return;

            if (_vm is not null)
            {
                _vm.PropertyChanged -= OnViewModelPropertyChanged;
                _vm.DisplayCategories.CollectionChanged -= OnDisplayCategoriesChanged;
            }

            _vm = vm;

            if (_vm is not null)
            {
                _vm.PropertyChanged += OnViewModelPropertyChanged;
                _vm.DisplayCategories.CollectionChanged += OnDisplayCategoriesChanged;
            }
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MenuManagementViewModel.SelectedCategoryId))
            {
                ScrollSelectedCategoryIntoView();
            }
        }

        private void OnDisplayCategoriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            ScrollSelectedCategoryIntoView();
        }

        private void CategoryScrollViewer_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == ScrollViewer.ExtentProperty ||
                e.Property == ScrollViewer.ViewportProperty ||
                e.Property == ScrollViewer.OffsetProperty)
            {
                UpdateCategoryArrows();
            }
        }

        private void UpdateCategoryArrows()
        {
            var sv = CategoryScrollViewer;
            if (sv is null) return;

            // maxX is how far the strip can scroll. For an extent of 1200 and a viewport of 500 it
            // is 700; the left arrow shows past 0.5 and the right arrow shows below 699.5.
            double maxX = sv.Extent.Width - sv.Viewport.Width;
            bool overflows = maxX > Tolerance;
            bool canScrollBack = overflows && sv.Offset.X > Tolerance;
            bool canScrollForward = overflows && sv.Offset.X < maxX - Tolerance;

            if (CategoryScrollLeftButton is not null)
                CategoryScrollLeftButton.IsVisible = canScrollBack;
            if (CategoryLeftFade is not null)
                CategoryLeftFade.IsVisible = canScrollBack;
            if (CategoryScrollRightButton is not null)
                CategoryScrollRightButton.IsVisible = canScrollForward;
            if (CategoryRightFade is not null)
                CategoryRightFade.IsVisible = canScrollForward;
        }

        private void CategoryScrollLeft_Click(object? sender, RoutedEventArgs e)
        {
            ScrollCategoriesByPage(-1);
        }

        private void CategoryScrollRight_Click(object? sender, RoutedEventArgs e)
        {
            ScrollCategoriesByPage(+1);
        }

        private void ScrollCategoriesByPage(int direction)
        {
            var sv = CategoryScrollViewer;
            if (sv is null) return;

            double pagePx = sv.Viewport.Width * PageRatio;
            if (pagePx <= 0) return;

            ScrollCategoriesBy(direction * pagePx);
        }

        private void CategoryScrollViewer_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            // The vertical delta takes precedence; the horizontal delta is used only when the
            // vertical delta is zero. A positive delta of 1 scrolls the strip 100px toward the
            // start.
            double notches = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
            if (notches == 0) return;

            // When the offset cannot move, for example at an end, the event stays unhandled and
            // keeps bubbling to outer handlers.
            if (ScrollCategoriesBy(-notches * WheelStepPx))
                e.Handled = true;
        }

        private void ScrollSelectedCategoryIntoView()
        {
            // Posting at Loaded priority defers the work until layout has created containers and
            // bounds for new or reselected categories, which BringSelectedCategoryIntoView needs.
            Dispatcher.UIThread.Post(BringSelectedCategoryIntoView, DispatcherPriority.Loaded);
        }

        private void BringSelectedCategoryIntoView()
        {
            var sv = CategoryScrollViewer;
            if (sv is null || CategoryItems is null || _vm is null) return;

            string? selectedId = _vm.SelectedCategoryId;
            if (string.IsNullOrEmpty(selectedId)) return;

            var vm = _vm.DisplayCategories.FirstOrDefault(c => c.Id == selectedId);
            if (vm is null) return;

            // No container exists for items that have not been realised yet, so the method quietly
            // does nothing for them.
            var container = CategoryItems.ContainerFromItem(vm);
            if (container is null) return;

            Rect itemBounds = container.Bounds;
            double viewportWidth = sv.Viewport.Width;
            if (viewportWidth <= 0 || itemBounds.Width <= 0) return;

            double currentOffset = sv.Offset.X;

            // Bounds are compared with the offset as content coordinates. With offset 0, viewport
            // 500 and item right edge 620, the target is 620 - 500 + 72 = 192. Right overflow is
            // checked first, and an item already fully visible causes no scroll.
            if (itemBounds.Right > currentOffset + viewportWidth)
            {
                double target = itemBounds.Right - viewportWidth + EdgePadPx;
                SetCategoryOffset(target);
                return;
            }

            if (itemBounds.X < currentOffset)
            {
                // With offset 300 and item left edge 100, the target is 28. A negative result is
                // clamped to 0 by SetCategoryOffset.
                double target = itemBounds.X - EdgePadPx;
                SetCategoryOffset(target);
                return;
            }
        }

        private bool ScrollCategoriesBy(double deltaPx)
        {
            var sv = CategoryScrollViewer;
            if (sv is null) return false;
            return SetCategoryOffset(sv.Offset.X + deltaPx);
        }

        private bool SetCategoryOffset(double x)
        {
            var sv = CategoryScrollViewer;
            if (sv is null) return false;

            // When the content is narrower than the viewport, maxX is 0, so every request clamps
            // to 0.
            double maxX = Math.Max(0, sv.Extent.Width - sv.Viewport.Width);
            double clamped = Math.Max(0, Math.Min(maxX, x));

            // Returns false without assigning when the clamped target is within tolerance of the
            // current offset, so callers learn whether anything moved.
            if (Math.Abs(clamped - sv.Offset.X) < Tolerance)
                return false;

            sv.Offset = sv.Offset.WithX(clamped);
            return true;
        }

        private void MenuScrollViewer_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == ScrollViewer.ExtentProperty ||
                e.Property == ScrollViewer.ViewportProperty ||
                e.Property == ScrollViewer.OffsetProperty)
            {
                UpdateMenuArrows();
            }
        }

        private void UpdateMenuArrows()
        {
            var sv = MenuScrollViewer;
            if (sv is null || MenuPageButtons is null) return;

            // The up and down buttons are hidden entirely unless the menu content is taller than
            // its viewport.
            MenuPageButtons.IsVisible = sv.Extent.Height > sv.Viewport.Height + Tolerance;

            bool canScrollUp = sv.Offset.Y > Tolerance;
            // This mirrors the category check, but here the chevrons change colour instead of
            // hiding.
            bool canScrollDown = sv.Offset.Y < sv.Extent.Height - sv.Viewport.Height - Tolerance;

            if (MenuUpChevron is not null)
                MenuUpChevron.Fill = canScrollUp ? ChevronCanScrollBrush : ChevronBoundaryBrush;

            if (MenuDownChevron is not null)
                MenuDownChevron.Fill = canScrollDown ? ChevronCanScrollBrush : ChevronBoundaryBrush;
        }

        private void MenuScrollUp_Click(object? sender, RoutedEventArgs e)
        {
            ScrollMenusBy(-MenuScrollStepPx);
        }

        private void MenuScrollDown_Click(object? sender, RoutedEventArgs e)
        {
            ScrollMenusBy(+MenuScrollStepPx);
        }

        private void ScrollMenusBy(double deltaPx)
        {
            var sv = MenuScrollViewer;
            if (sv is null) return;

            // Clamps to the range 0 to maxY. Unlike SetCategoryOffset, this assigns the offset
            // even when it does not change and reports nothing back.
            double maxY = Math.Max(0, sv.Extent.Height - sv.Viewport.Height);
            double target = Math.Max(0, Math.Min(maxY, sv.Offset.Y + deltaPx));
            sv.Offset = sv.Offset.WithY(target);
        }
    }
}
