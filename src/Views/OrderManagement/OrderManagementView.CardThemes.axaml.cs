/*
 * Builds two ListBoxItem control themes for order cards and stores them in the view's resources
 * under string keys. Both themes use the same template factory, which wraps the item content in a
 * rounded Border named "Root". Each theme also gets nested styles that restyle that Border when
 * the item is selected or under the pointer. The flush-right theme is based on the standard one
 * and changes only the template and state padding, with zero on the right side. Brushes are looked
 * up once through FindThemeResource when a theme is built, so they are fixed values, not bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace welretec.Views.OrderManagement
{
    public partial class OrderManagementView : UserControl
    {
        // Card themes for the order list items
        private void InitializeOrderCardThemes()
        {
            // Standard card: 15 padding inside the border, a 10 gap below each item, and a hand
            // cursor.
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

            // BasedOn passes on the margin and cursor; the template and both state styles are
            // redefined so their padding keeps the right side at zero.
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
                // Values are set at Template priority, not as local values, because local values
                // would outrank the selected and pointer-over style setters and the card would
                // never change look.
                root.SetValue(Border.BackgroundProperty, FindThemeResource("BgLayerBasementBrush") as IBrush, BindingPriority.Template);
                root.SetValue(Border.BorderBrushProperty, FindThemeResource("Gray400Brush") as IBrush, BindingPriority.Template);
                root.SetValue(Border.BorderThicknessProperty, new Thickness(1), BindingPriority.Template);
                root.SetValue(Border.CornerRadiusProperty, new CornerRadius(10), BindingPriority.Template);
                root.SetValue(Layoutable.MinHeightProperty, 86d, BindingPriority.Template);
                root.SetValue(Decorator.PaddingProperty, padding, BindingPriority.Template);
                // The name is registered in the template scope so the "Root" selectors in the
                // state styles can match this Border.
                scope.Register("Root", root);

                // ContentControl looks up its presenter by the PART_ContentPresenter name, so that
                // name must stay as it is.
                var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
                // A TemplateBinding carries Template priority, so it is bound at that priority.
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), BindingPriority.Template);
                presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty), BindingPriority.Template);
                presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
                presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                scope.Register("PART_ContentPresenter", presenter);

                root.Child = presenter;
                return root;
            });
        }

        private Style CreateSelectedCardStyle(Thickness padding)
        {
            // From the styled ListBoxItem, the selector moves into its template and targets only
            // the Border named Root, not nested Borders.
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

        /// <summary>
        /// Resources on this view and its ancestors are searched first, then the application's; if
        /// neither has the key the result is null, and the setter gets null.
        /// </summary>
        private object? FindThemeResource(string key)
        {
            if (this.TryFindResource(key, out var value)) return value;
            return Application.Current != null && Application.Current.TryFindResource(key, out value) ? value : null;
        }
    }
}
