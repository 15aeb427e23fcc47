/*
 * Builds the Avalonia templates for the menu management view in code instead of markup. There are
 * three button templates that wrap the button content in a Border styled by the button itself, a
 * horizontal items panel for the category list, and a radio-button item template for each
 * category. Each factory call returns a new template, and each template's lambda builds fresh
 * controls every time it is applied. Category items bind to their item's Name, IsSelected and Id,
 * and call a command found on the enclosing UserControl's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace welretec.Views.MenuManagement
{
    public partial class MenuManagementView : Avalonia.Controls.UserControl
    {
        private static class Templates
        {
            /// <summary>
            /// Of the three button templates, only this one passes the button's Padding through to
            /// the Border, so Padding sets the gap around the content here.
            /// </summary>
            public static FuncControlTemplate CreatePaddedButtonTemplate()
            {
                return new FuncControlTemplate((parent, scope) =>
                {
                    var border = new Border();
                    // TemplateBinding reads from the templated button, so a Background, border or
                    // corner radius set on the button or by a style shows on this Border.
                    border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                    border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                    border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                    border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                    border.Bind(Border.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

                    // Centering keeps the content in the middle of the Border even when the button
                    // is stretched wider or taller than its content.
                    var presenter = new ContentPresenter
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // Without this binding the presenter would stay empty and the button would
                    // show no text or icon.
                    presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                    border.Child = presenter;
                    return border;
                });
            }

            /// <summary>
            /// Same tree as the padded template but without the Padding binding, so Padding set on
            /// a button using this template has no effect on the inner layout.
            /// </summary>
            public static FuncControlTemplate CreateButtonTemplate()
            {
                return new FuncControlTemplate((parent, scope) =>
                {
                    var border = new Border();
                    border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                    border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                    border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                    border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

                    var presenter = new ContentPresenter
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                    border.Child = presenter;
                    return border;
                });
            }

            /// <summary>
            /// Identical in structure to CreateButtonTemplate, so any visual difference must come
            /// from property values or styles applied to the button.
            /// </summary>
            public static FuncControlTemplate CreateSecondaryButtonTemplate()
            {
                return new FuncControlTemplate((parent, scope) =>
                {
                    var border = new Border();
                    border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                    border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                    border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                    border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

                    var presenter = new ContentPresenter
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                    border.Child = presenter;
                    return border;
                });
            }

            /// <summary>
            /// Used as an items panel: categories sit in one row, 10 units apart. A StackPanel does
            /// not wrap, so a long list runs past the available width.
            /// </summary>
            public static FuncTemplate<Panel> CreateCategoryPanelTemplate()
            {
                return new FuncTemplate<Panel>(() => new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10d
                });
            }

            public static FuncDataTemplate<object> CreateCategoryItemTemplate()
            {
                return new FuncDataTemplate<object>((item, scope) =>
                {
                    // Every item shares this GroupName, so checking one category unchecks the
                    // others in the same group.
                    var radioButton = new RadioButton
                    {
                        GroupName = "MenuCategory"
                    };
                    radioButton.Classes.Add("cat");
                    radioButton.Bind(ContentControl.ContentProperty, new Binding("Name"));
                    // OneWay means a click does not write IsSelected back. The checked state shown
                    // comes from the item's IsSelected, which the command is expected to update.
                    radioButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected")
                    {
                        Mode = BindingMode.OneWay
                    });
                    // The item's own DataContext is the category, so the binding climbs to the
                    // nearest UserControl to reach the view model that holds the command.
                    radioButton.Bind(Button.CommandProperty, new Binding("DataContext.SelectCategoryCommand")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                        {
                            AncestorType = typeof(UserControl)
                        }
                    });
                    // Passing Id tells the shared command which category was chosen.
                    radioButton.Bind(Button.CommandParameterProperty, new Binding("Id"));
                    return radioButton;
                });
            }
        }
    }
}
