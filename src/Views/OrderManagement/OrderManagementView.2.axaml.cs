using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Styling;
using obnelor_pos.Services;
using Avalonia.Threading;
using welretec.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using LabelTem = welretec.Models.LabelTem;
using System.Text.Json;
using welretec.Views.Settings;
using welretec.Utils;
using Avalonia.Markup.Xaml;

namespace welretec.Views.OrderManagement
{
    public partial class OrderManagementView : UserControl
    {
        public OrderManagementView()
        {
            // Themes are built in the constructor, before the view is attached to any parent.
            InitializeOrderCardThemes();

            // Parents and their DataContexts are only known once the view is loaded.
            Loaded += (s, e) =>
            {

                // Дополнительно: при загрузке окна также обновляем индикацию
                UpdatePrintSettingsIndicator();

                Debug.Log("OrderManagementView отоброжен");

                // Debug: list ancestors and their DataContext types to trace where UserService is provided
                try
                {
                    var current = this as Avalonia.Controls.Control;
                    var depth = 0;
                    while (current != null)
                    {
                        // Logs "<null>" where a level has no DataContext.
                        var dcType = current.DataContext?.GetType()?.FullName ?? "<null>";
                        Debug.Log($"[OrderManagementView] Ancestor {depth}: {current.GetType().Name}, DataContext={dcType}");
                        // Walks parents until none is left or a parent is not a Control.
                        current = current.Parent as Avalonia.Controls.Control;
                        depth++;
                    }
                }
                catch (Exception ex)
                {
                    Debug.Log($"[OrderManagementView] Debug ancestor traversal failed: {ex.Message}");
                }

            };
        }

        // Card themes for the order list items
        private void InitializeOrderCardThemes()
        {
            var cardTheme = new ControlTheme(typeof(ListBoxItem))
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 10)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(TemplatedControl.TemplateProperty, CreateOrderCardTemplate(new Thickness(15)))
                },
                Children =
                {
                    CreateSelectedCardStyle(new Thickness(14)),
                    CreatePointerOverCardStyle()
                }
            };
            Resources["OrderCardListBoxItemTheme"] = cardTheme;

            // BasedOn carries over margin, cursor and zero padding. The selected style is added
            // again so its padding keeps the right side at zero.
            var flushRightCardTheme = new ControlTheme(typeof(ListBoxItem))
            {
                BasedOn = cardTheme,
                Setters =
                {
                    new Setter(TemplatedControl.TemplateProperty, CreateOrderCardTemplate(new Thickness(15, 15, 0, 15)))
                },
                Children =
                {
                    CreateSelectedCardStyle(new Thickness(14, 14, 0, 14)),
                    CreatePointerOverCardStyle()
                }
            };
            Resources["OrderCardFlushRightListBoxItemTheme"] = flushRightCardTheme;
        }

        private FuncControlTemplate<ListBoxItem> CreateOrderCardTemplate(Thickness padding)
        {
            return new FuncControlTemplate<ListBoxItem>((item, scope) =>
            {
                var root = new Border { Name = "Root" };
                // Template priority lets the selected and pointer-over style setters override
                // these values; a plain local value would beat any style.
                root.SetValue(Border.BackgroundProperty, FindThemeResource("BgLayerBasementBrush") as IBrush, BindingPriority.Template);
                root.SetValue(Border.BorderBrushProperty, FindThemeResource("Gray400Brush") as IBrush, BindingPriority.Template);
                root.SetValue(Border.BorderThicknessProperty, new Thickness(1), BindingPriority.Template);
                root.SetValue(Border.CornerRadiusProperty, new CornerRadius(10), BindingPriority.Template);
                root.SetValue(Layoutable.MinHeightProperty, 86d, BindingPriority.Template);
                root.SetValue(Decorator.PaddingProperty, padding, BindingPriority.Template);
                scope.Register("Root", root);

                // The name and registration let the ListBoxItem find its content presenter in the
                // template.
                var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
                presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
                presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                scope.Register("PART_ContentPresenter", presenter);

                root.Child = presenter;
                return root;
            });
        }

        private Style CreateSelectedCardStyle(Thickness padding)
        {
            // Padding shrinks by one as the border grows from 1 to 2, so the content keeps its
            // place: 1 + 15 = 2 + 14 = 16 on each padded side.
            return new Style(x => x.Nesting().Class(":selected").Template().OfType<Border>().Name("Root"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, FindThemeResource("Gray00Brush")),
                    new Setter(Border.BorderBrushProperty, FindThemeResource("Gray1000Brush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(2)),
                    new Setter(Decorator.PaddingProperty, padding)
                }
            };
        }

        private Style CreatePointerOverCardStyle()
        {
            return new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Root"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, FindThemeResource("Gray700Brush"))
                }
            };
        }

        private object? FindThemeResource(string key)
        {
            // The view is not yet in the tree while the constructor runs, so application-level
            // resources are searched too. Yields null if neither has the key.
            return this.FindResource(key) ?? Application.Current?.FindResource(key);
        }
    }
}
