namespace welretec.Views.OrderManagement
{
    public partial class OrderManagementView : Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_7
        {
            /// <summary>
            /// Builds one order line. A stack panel holds a header row of three bound texts in bold
            /// 16 point: name, quantity and price in won. Below it comes an ItemsControl that lists
            /// the line's options, each drawn by Build_13.
            /// </summary>
            public static unsafe object Build_12(System.IServiceProvider A_0)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<OrderManagementView> context = CreateContext(A_0);
                context.IntermediateRoot = new Avalonia.Controls.StackPanel();
                // Each BeginInit is paired with an EndInit that runs only after the element's
                // children and properties are set. Children always finish before their parents.
                object obj = context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize)obj).BeginInit();
                Avalonia.Controls.StackPanel stackPanel = (Avalonia.Controls.StackPanel)obj;
                // Every PushParent here is matched by a PopParent before that element's EndInit.
                // StaticResource lookups such as Gray900Brush walk this parent stack, so an
                // unbalanced pair would start later lookups from the wrong element.
                context.PushParent(stackPanel);
                object intermediateRoot = obj;
                Avalonia.Controls.StackPanel stackPanel2 = stackPanel;
                Avalonia.Controls.StackPanel stackPanel3 = stackPanel;
                Avalonia.Controls.Controls children = ((Avalonia.Controls.Panel)stackPanel).Children;
                Avalonia.Controls.Border border = new Avalonia.Controls.Border();
                Avalonia.Controls.Border border2 = border;
                ((System.ComponentModel.ISupportInitialize)border).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)children).Add((Avalonia.Controls.Control)border);
                Avalonia.Controls.Border border3 = border2;
                Avalonia.Controls.Border obj2 = border3;
                // The padding is 20 left and right and 10 top and bottom. The option item borders
                // use the same values so both grids get the same inner width.
                context.PushParent(obj2);
                ((Avalonia.Controls.Decorator)obj2).Padding = new Avalonia.Thickness(20.0, 10.0, 20.0, 10.0);
                Avalonia.Controls.Border obj3 = border3;
                Avalonia.Controls.Border obj4 = border3;
                Avalonia.Controls.Grid grid = new Avalonia.Controls.Grid();
                Avalonia.Controls.Grid grid2 = grid;
                ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
                ((Avalonia.Controls.Decorator)obj4).Child = (Avalonia.Controls.Control)grid;
                Avalonia.Controls.Grid grid3 = grid2;
                Avalonia.Controls.Grid obj5 = grid3;
                context.PushParent(obj5);
                Avalonia.Controls.Grid grid4 = obj5;
                Avalonia.Controls.Grid grid5 = obj5;
                // The name column takes what the two fixed columns leave. A row 600 pixels wide
                // loses 20 pixels of padding on each side, leaving 560, so the first column gets
                // 560 − 49 − 130 = 381 pixels.
                Avalonia.Controls.ColumnDefinitions columnDefinitions = new Avalonia.Controls.ColumnDefinitions();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)columnDefinitions).Capacity = 3;
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)columnDefinitions).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(1.0, Avalonia.Controls.GridUnitType.Star)));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)columnDefinitions).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(49.0, Avalonia.Controls.GridUnitType.Pixel)));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)columnDefinitions).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(130.0, Avalonia.Controls.GridUnitType.Pixel)));
                grid5.ColumnDefinitions = columnDefinitions;
                Avalonia.Controls.Controls children2 = ((Avalonia.Controls.Panel)grid4).Children;
                Avalonia.Controls.TextBlock textBlock = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock textBlock2 = textBlock;
                ((System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)children2).Add((Avalonia.Controls.Control)textBlock);
                Avalonia.Controls.TextBlock textBlock3 = textBlock2;
                Avalonia.Controls.TextBlock obj6 = textBlock3;
                context.PushParent(obj6);
                Avalonia.Controls.Grid.SetColumn((Avalonia.Controls.Control)obj6, 0);
                Avalonia.Controls.TextBlock obj7 = obj6;
                Avalonia.Controls.TextBlock obj8 = obj6;
                Avalonia.StyledProperty<string> styledProperty = Avalonia.Controls.TextBlock.TextProperty;
                // The two-step path, ejz then ekc, reads a property of a property of the data
                // context. Each step is watched through INotifyPropertyChanged, so a source that
                // doesn't raise it leaves the text stale.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension obj9 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ejz(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Property(CompiledAvaloniaXaml.XamlIlHelpers.ekc(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<OrderManagementView> parentContext = context;
                // The target property is set only for the length of ProvideValue and cleared right
                // after. The next extension in this method then never sees a stale target.
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value = obj9.ProvideValue((System.IServiceProvider)parentContext);
                context.ProvideTargetProperty = null;
                Avalonia.AvaloniaObjectExtensions.Bind((Avalonia.AvaloniaObject)obj8, (Avalonia.AvaloniaProperty)styledProperty, (Avalonia.Data.IBinding)value, (object)null);
                obj7.FontSize = 16.0;
                obj7.FontWeight = Avalonia.Media.FontWeight.Bold;
                // StaticResource is resolved once, while the tree is built. A later change to the
                // Gray900Brush resource does not reach this text block.
                Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj10 = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"Gray900Brush");
                CompiledAvaloniaXaml.XamlIlContext.Context<OrderManagementView> parentContext2 = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.ForegroundProperty;
                object value2 = obj10.ProvideValue((System.IServiceProvider)parentContext2);
                context.ProvideTargetProperty = null;
                CompiledAvaloniaXaml.XamlDynamicSetters.fgi(obj7, value2);
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)textBlock3).EndInit();
                Avalonia.Controls.Controls children3 = ((Avalonia.Controls.Panel)grid4).Children;
                Avalonia.Controls.TextBlock textBlock4 = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock textBlock5 = textBlock4;
                ((System.ComponentModel.ISupportInitialize)textBlock4).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)children3).Add((Avalonia.Controls.Control)textBlock4);
                Avalonia.Controls.TextBlock textBlock6 = textBlock5;
                Avalonia.Controls.TextBlock obj11 = textBlock6;
                context.PushParent(obj11);
                // The quantity is centered in the 49-pixel column.
                Avalonia.Controls.Grid.SetColumn((Avalonia.Controls.Control)obj11, 1);
                Avalonia.Controls.TextBlock obj12 = obj11;
                Avalonia.Controls.TextBlock obj13 = obj11;
                Avalonia.StyledProperty<string> styledProperty2 = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension obj14 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ekf(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<OrderManagementView> parentContext3 = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value3 = obj14.ProvideValue((System.IServiceProvider)parentContext3);
                context.ProvideTargetProperty = null;
                Avalonia.AvaloniaObjectExtensions.Bind((Avalonia.AvaloniaObject)obj13, (Avalonia.AvaloniaProperty)styledProperty2, (Avalonia.Data.IBinding)value3, (object)null);
                obj12.FontSize = 16.0;
                obj12.FontWeight = Avalonia.Media.FontWeight.Bold;
                Avalonia.Controls.TextBlock obj15 = obj12;
                Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj16 = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"Gray900Brush");
                CompiledAvaloniaXaml.XamlIlContext.Context<OrderManagementView> parentContext4 = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.ForegroundProperty;
                object value4 = obj16.ProvideValue((System.IServiceProvider)parentContext4);
                context.ProvideTargetProperty = null;
                CompiledAvaloniaXaml.XamlDynamicSetters.fgi(obj15, value4);
                ((Avalonia.Layout.Layoutable)obj12).HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)textBlock6).EndInit();
                Avalonia.Controls.Controls children4 = ((Avalonia.Controls.Panel)grid4).Children;
                Avalonia.Controls.TextBlock textBlock7 = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock textBlock8 = textBlock7;
                ((System.ComponentModel.ISupportInitialize)textBlock7).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)children4).Add((Avalonia.Controls.Control)textBlock7);
                Avalonia.Controls.TextBlock textBlock9 = textBlock8;
                Avalonia.Controls.TextBlock obj17 = textBlock9;
                context.PushParent(obj17);
                // The line price sits in the 130-pixel column, right-aligned so its last digit
                // stays at the row's right padding.
                Avalonia.Controls.Grid.SetColumn((Avalonia.Controls.Control)obj17, 2);
                obj17.FontSize = 16.0;
                obj17.FontWeight = Avalonia.Media.FontWeight.Bold;
                Avalonia.Controls.TextBlock obj18 = obj17;
                Avalonia.Controls.TextBlock obj19 = obj17;
                Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj20 = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"Gray900Brush");
                CompiledAvaloniaXaml.XamlIlContext.Context<OrderManagementView> parentContext5 = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.ForegroundProperty;
                object value5 = obj20.ProvideValue((System.IServiceProvider)parentContext5);
                context.ProvideTargetProperty = null;
                CompiledAvaloniaXaml.XamlDynamicSetters.fgi(obj19, value5);
                ((Avalonia.Layout.Layoutable)obj18).HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
                Avalonia.StyledProperty<string> styledProperty3 = Avalonia.Controls.TextBlock.TextProperty;
                // N0 groups thousands by the current culture and shows no decimals. So 12500 shows
                // as "12,500원" under a culture that groups with commas.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension obj21 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ekh(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                ((Avalonia.Data.BindingBase)obj21).StringFormat = "{0:N0}원";
                CompiledAvaloniaXaml.XamlIlContext.Context<OrderManagementView> parentContext6 = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value6 = obj21.ProvideValue((System.IServiceProvider)parentContext6);
                context.ProvideTargetProperty = null;
                Avalonia.AvaloniaObjectExtensions.Bind((Avalonia.AvaloniaObject)obj18, (Avalonia.AvaloniaProperty)styledProperty3, (Avalonia.Data.IBinding)value6, (object)null);
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)textBlock9).EndInit();
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)grid3).EndInit();
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)border2).EndInit();
                Avalonia.Controls.Controls children5 = ((Avalonia.Controls.Panel)stackPanel2).Children;
                Avalonia.Controls.ItemsControl itemsControl = new Avalonia.Controls.ItemsControl();
                Avalonia.Controls.ItemsControl itemsControl2 = itemsControl;
                ((System.ComponentModel.ISupportInitialize)itemsControl).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)children5).Add((Avalonia.Controls.Control)itemsControl);
                Avalonia.Controls.ItemsControl itemsControl3 = itemsControl2;
                Avalonia.Controls.ItemsControl obj22 = itemsControl3;
                context.PushParent(obj22);
                Avalonia.Controls.ItemsControl obj23 = obj22;
                Avalonia.Controls.ItemsControl obj24 = obj22;
                Avalonia.StyledProperty<System.Collections.IEnumerable> styledProperty4 = Avalonia.Controls.ItemsControl.ItemsSourceProperty;
                // The items source starts from the same ejz step as the name text above, so the
                // header and the option list follow the same object.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension obj25 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ejz(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Property(CompiledAvaloniaXaml.XamlIlHelpers.ekk(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<OrderManagementView> parentContext7 = context;
                context.ProvideTargetProperty = Avalonia.Controls.ItemsControl.ItemsSourceProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value7 = obj25.ProvideValue((System.IServiceProvider)parentContext7);
                context.ProvideTargetProperty = null;
                Avalonia.AvaloniaObjectExtensions.Bind((Avalonia.AvaloniaObject)obj24, (Avalonia.AvaloniaProperty)styledProperty4, (Avalonia.Data.IBinding)value7, (object)null);
                Avalonia.Controls.ItemsControl obj26 = obj23;
                Avalonia.Markup.Xaml.Templates.DataTemplate dataTemplate = new Avalonia.Markup.Xaml.Templates.DataTemplate();
                Avalonia.Markup.Xaml.Templates.DataTemplate dataTemplate2 = dataTemplate;
                context.PushParent(dataTemplate2);
                // DataType limits this template to OrderItemOption items.
                dataTemplate2.DataType = typeof(welretec.Models.OrderItemOption);
                // Build_13 does not run here. The factory calls it each time an option needs a
                // control, so every option gets its own tree. The current context is handed over
                // as its service provider, so lookups inside it continue from this point.
                dataTemplate2.Content = (object)Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Avalonia.Controls.Control>((nint)(delegate*<System.IServiceProvider, object>)(&Build_13), (System.IServiceProvider)context);
                context.PopParent();
                obj26.ItemTemplate = (Avalonia.Controls.Templates.IDataTemplate)dataTemplate;
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)itemsControl3).EndInit();
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)intermediateRoot).EndInit();
                // The root is returned only after its EndInit, so callers get a fully initialized
                // panel.
                return obj;
            }

            /// <summary>
            /// Builds the control for one OrderItemOption. It is a nested ItemsControl whose items
            /// come from the option's ekn property and are drawn by Build_14. An empty collection
            /// gives no rows.
            /// </summary>
            public static unsafe object Build_13(System.IServiceProvider A_0)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<OrderManagementView> context = CreateContext(A_0);
                context.IntermediateRoot = new Avalonia.Controls.ItemsControl();
                object obj = context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize)obj).BeginInit();
                Avalonia.Controls.ItemsControl itemsControl = (Avalonia.Controls.ItemsControl)obj;
                context.PushParent(itemsControl);
                object obj2 = obj;
                Avalonia.Controls.ItemsControl itemsControl2 = itemsControl;
                Avalonia.Controls.ItemsControl obj3 = itemsControl;
                Avalonia.StyledProperty<System.Collections.IEnumerable> styledProperty = Avalonia.Controls.ItemsControl.ItemsSourceProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension obj4 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ekn(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<OrderManagementView> parentContext = context;
                context.ProvideTargetProperty = Avalonia.Controls.ItemsControl.ItemsSourceProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value = obj4.ProvideValue((System.IServiceProvider)parentContext);
                context.ProvideTargetProperty = null;
                Avalonia.AvaloniaObjectExtensions.Bind((Avalonia.AvaloniaObject)obj3, (Avalonia.AvaloniaProperty)styledProperty, (Avalonia.Data.IBinding)value, (object)null);
                Avalonia.Controls.ItemsControl itemsControl3 = itemsControl2;
                Avalonia.Markup.Xaml.Templates.DataTemplate dataTemplate = new Avalonia.Markup.Xaml.Templates.DataTemplate();
                Avalonia.Markup.Xaml.Templates.DataTemplate dataTemplate2 = dataTemplate;
                context.PushParent(dataTemplate2);
                // DataType limits this template to OrderItemOptionItem items.
                dataTemplate2.DataType = typeof(welretec.Models.OrderItemOptionItem);
                // Build_14 runs once for each option item, so every item row gets its own border
                // and grid.
                dataTemplate2.Content = (object)Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Avalonia.Controls.Control>((nint)(delegate*<System.IServiceProvider, object>)(&Build_14), (System.IServiceProvider)context);
                context.PopParent();
                itemsControl3.ItemTemplate = (Avalonia.Controls.Templates.IDataTemplate)dataTemplate;
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)obj2).EndInit();
                return obj;
            }

            /// <summary>
            /// Builds one OrderItemOptionItem row. It is a padded border holding the same
            /// three-column grid as the order line, with the dashed name in column 0 and the price
            /// in column 2. Both are 14 point, where the order line uses 16.
            /// </summary>
            public static object Build_14(System.IServiceProvider A_0)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<OrderManagementView> context = CreateContext(A_0);
                context.IntermediateRoot = new Avalonia.Controls.Border();
                object obj = context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize)obj).BeginInit();
                Avalonia.Controls.Border border = (Avalonia.Controls.Border)obj;
                context.PushParent(border);
                ((Avalonia.Controls.Decorator)border).Padding = new Avalonia.Thickness(20.0, 10.0, 20.0, 10.0);
                object intermediateRoot = obj;
                Avalonia.Controls.Border border2 = border;
                Avalonia.Controls.Border obj2 = border;
                Avalonia.Controls.Grid grid = new Avalonia.Controls.Grid();
                Avalonia.Controls.Grid grid2 = grid;
                ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
                ((Avalonia.Controls.Decorator)obj2).Child = (Avalonia.Controls.Control)grid;
                Avalonia.Controls.Grid grid3 = grid2;
                Avalonia.Controls.Grid obj3 = grid3;
                context.PushParent(obj3);
                Avalonia.Controls.Grid grid4 = obj3;
                Avalonia.Controls.Grid grid5 = obj3;
                // These three columns must match the header grid of the order line: star, 49
                // pixels and 130 pixels. The item price then sits right-aligned in the same
                // 130-pixel column as the line price. If either grid changes, the prices stop
                // lining up.
                Avalonia.Controls.ColumnDefinitions columnDefinitions = new Avalonia.Controls.ColumnDefinitions();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)columnDefinitions).Capacity = 3;
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)columnDefinitions).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(1.0, Avalonia.Controls.GridUnitType.Star)));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)columnDefinitions).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(49.0, Avalonia.Controls.GridUnitType.Pixel)));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)columnDefinitions).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(130.0, Avalonia.Controls.GridUnitType.Pixel)));
                grid5.ColumnDefinitions = columnDefinitions;
                Avalonia.Controls.Controls children = ((Avalonia.Controls.Panel)grid4).Children;
                Avalonia.Controls.TextBlock textBlock = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock textBlock2 = textBlock;
                ((System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)children).Add((Avalonia.Controls.Control)textBlock);
                Avalonia.Controls.TextBlock textBlock3 = textBlock2;
                Avalonia.Controls.TextBlock obj4 = textBlock3;
                context.PushParent(obj4);
                Avalonia.Controls.Grid.SetColumn((Avalonia.Controls.Control)obj4, 0);
                // The item name is 14 point and uses Gray700Brush. This sets it apart from the 16
                // point bold Gray900Brush text of the order line.
                obj4.FontSize = 14.0;
                Avalonia.Controls.TextBlock obj5 = obj4;
                Avalonia.Controls.TextBlock obj6 = obj4;
                Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj7 = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"Gray700Brush");
                CompiledAvaloniaXaml.XamlIlContext.Context<OrderManagementView> parentContext = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.ForegroundProperty;
                object value = obj7.ProvideValue((System.IServiceProvider)parentContext);
                context.ProvideTargetProperty = null;
                CompiledAvaloniaXaml.XamlDynamicSetters.fgi(obj6, value);
                Avalonia.Controls.TextBlock obj8 = obj5;
                Avalonia.StyledProperty<string> styledProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.MultiBinding multiBinding = new Avalonia.Data.MultiBinding();
                Avalonia.Data.MultiBinding multiBinding2 = multiBinding;
                context.PushParent(multiBinding2);
                // The single bound value gets a dash and a space in front, so a value of "A" shows
                // as "- A".
                multiBinding2.StringFormat = "- {0}";
                // Only one binding is added, and the {0} in StringFormat is filled from it.
                System.Collections.Generic.IList<Avalonia.Data.IBinding> obj9 = multiBinding2.Bindings;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                compiledBindingExtension.Path = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ekq(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build();
                CompiledAvaloniaXaml.XamlIlContext.Context<OrderManagementView> parentContext2 = context;
                context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.dlj();
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value2 = compiledBindingExtension.ProvideValue((System.IServiceProvider)parentContext2);
                context.ProvideTargetProperty = null;
                obj9.Add((Avalonia.Data.IBinding)value2);
                context.PopParent();
                Avalonia.AvaloniaObjectExtensions.Bind((Avalonia.AvaloniaObject)obj8, (Avalonia.AvaloniaProperty)styledProperty, (Avalonia.Data.IBinding)multiBinding, (object)null);
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)textBlock3).EndInit();
                // Nothing goes into column 1 of an item row. Its 49-pixel middle column stays
                // empty, so the item price lines up under the line price and not under the
                // quantity.
                Avalonia.Controls.Controls children2 = ((Avalonia.Controls.Panel)grid4).Children;
                Avalonia.Controls.TextBlock textBlock4 = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock textBlock5 = textBlock4;
                ((System.ComponentModel.ISupportInitialize)textBlock4).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)children2).Add((Avalonia.Controls.Control)textBlock4);
                Avalonia.Controls.TextBlock textBlock6 = textBlock5;
                Avalonia.Controls.TextBlock obj10 = textBlock6;
                context.PushParent(obj10);
                // The item price goes in the same 130-pixel column as the line price,
                // right-aligned to the same edge.
                Avalonia.Controls.Grid.SetColumn((Avalonia.Controls.Control)obj10, 2);
                obj10.FontSize = 14.0;
                Avalonia.Controls.TextBlock obj11 = obj10;
                Avalonia.Controls.TextBlock obj12 = obj10;
                Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj13 = new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"Gray900Brush");
                CompiledAvaloniaXaml.XamlIlContext.Context<OrderManagementView> parentContext3 = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.ForegroundProperty;
                object value3 = obj13.ProvideValue((System.IServiceProvider)parentContext3);
                context.ProvideTargetProperty = null;
                CompiledAvaloniaXaml.XamlDynamicSetters.fgi(obj12, value3);
                ((Avalonia.Layout.Layoutable)obj11).HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
                Avalonia.StyledProperty<string> styledProperty2 = Avalonia.Controls.TextBlock.TextProperty;
                // The item price uses the same "{0:N0}원" format as the line price, so 3000 shows
                // as "3,000원" under comma grouping.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension obj14 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ekt(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                ((Avalonia.Data.BindingBase)obj14).StringFormat = "{0:N0}원";
                CompiledAvaloniaXaml.XamlIlContext.Context<OrderManagementView> parentContext4 = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value4 = obj14.ProvideValue((System.IServiceProvider)parentContext4);
                context.ProvideTargetProperty = null;
                Avalonia.AvaloniaObjectExtensions.Bind((Avalonia.AvaloniaObject)obj11, (Avalonia.AvaloniaProperty)styledProperty2, (Avalonia.Data.IBinding)value4, (object)null);
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)textBlock6).EndInit();
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)grid3).EndInit();
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)intermediateRoot).EndInit();
                return obj;
            }
        }
    }
}
