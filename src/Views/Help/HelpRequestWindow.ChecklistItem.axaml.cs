/*
 * Builds, in code, the view for one help-request checklist item: a card that stacks a title, an
 * optional detail line and two optional answer drop-downs. Every binding names a property with no
 * source, so each one resolves against the DataContext the card inherits, normally a checklist
 * item view model. Visibility flags on that item decide which title variant and which drop-downs
 * appear. The theme's font size and detail brush are read once per card and applied only when they
 * have the expected type.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using welretec.ViewModels.Help;

namespace welretec.Views.Help
{
	public partial class HelpRequestWindow
	{
		/// <summary>
		/// Returns a new control tree on every call, so the caller can use it as a per-item
		/// template.
		/// </summary>
		private Control CreateChecklistItemView()
		{
			// FindResource returns an object, or null if the key is not found; the type checks
			// below keep the control defaults in either case.
			var titleFontSize = this.FindResource("FontSizeT4");
			var detailForeground = this.FindResource("WizardDetailForegroundBrush");

			var card = new Border
			{
				Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
			};
			// The "card" class is what style selectors match to give the border its look.
			card.Classes.Add("card");

			var panel = new StackPanel
			{
				Spacing = 8.0
			};
			card.Child = panel;

			var checkBox = new CheckBox
			{
				HorizontalAlignment = HorizontalAlignment.Left,
				HorizontalContentAlignment = HorizontalAlignment.Left
			};
			// The check box and the bold title below bind to RequiresSelection and its negation, so
			// exactly one of them shows the Title.
			checkBox.Bind(Visual.IsVisibleProperty, new Binding("!RequiresSelection"));
			checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));

			var checkBoxTitle = new TextBlock
			{
				FontWeight = FontWeight.Bold
			};
			checkBoxTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
			if (titleFontSize is double checkBoxTitleSize)
			{
				checkBoxTitle.FontSize = checkBoxTitleSize;
			}
			checkBox.Content = checkBoxTitle;
			panel.Children.Add(checkBox);

			// The 32-pixel left margin here and on the rows below lines their text up in one
			// indented column.
			var infoTitle = new TextBlock
			{
				FontWeight = FontWeight.Bold,
				Margin = new Thickness(32.0, 0.0, 0.0, 0.0)
			};
			infoTitle.Bind(Visual.IsVisibleProperty, new Binding("RequiresSelection"));
			infoTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
			if (titleFontSize is double infoTitleSize)
			{
				infoTitle.FontSize = infoTitleSize;
			}
			panel.Children.Add(infoTitle);

			var description = new TextBlock
			{
				LineHeight = 21.0,
				Margin = new Thickness(32.0, 0.0, 0.0, 0.0)
			};
			description.Bind(TextBlock.TextProperty, new Binding("Detail"));
			if (detailForeground is IBrush detailBrush)
			{
				description.Foreground = detailBrush;
			}
			// Hidden when Detail is null or empty, so the panel's 8-pixel spacing leaves no
			// blank row.
			description.Bind(Visual.IsVisibleProperty, new Binding("Detail")
			{
				Converter = StringConverters.IsNotNullOrEmpty
			});
			panel.Children.Add(description);

			var browserSetupComboBox = new ComboBox
			{
				PlaceholderText = "브라우저 설정 결과를 선택해 주세요",
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalContentAlignment = VerticalAlignment.Center,
				MinHeight = 40.0,
				Padding = new Thickness(10.0, 0.0, 6.0, 0.0),
				Margin = new Thickness(32.0, 0.0, 0.0, 0.0),
				ItemTemplate = new FuncDataTemplate<BrowserSetupOption>((option, _) => CreateBrowserSetupOptionView())
			};
			browserSetupComboBox.Bind(Visual.IsVisibleProperty, new Binding("ShowsBrowserSetupOptions"));
			browserSetupComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("BrowserSetupOptions"));
			// SelectedItem binds two-way by default, so a user's choice is written back to
			// SelectedBrowserSetup. The placeholder shows while that property is null.
			browserSetupComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedBrowserSetup"));
			// Gives screen readers a name, since the drop-down has no visible label.
			AutomationProperties.SetName(browserSetupComboBox, "웹 브라우저 설정 결과");
			panel.Children.Add(browserSetupComboBox);

			var printerComparisonComboBox = new ComboBox
			{
				PlaceholderText = "확인 결과를 선택해 주세요",
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalContentAlignment = VerticalAlignment.Center,
				MinHeight = 40.0,
				Padding = new Thickness(10.0, 0.0, 6.0, 0.0),
				Margin = new Thickness(32.0, 0.0, 0.0, 0.0),
				ItemTemplate = new FuncDataTemplate<PrinterComparisonOption>((option, _) => CreatePrinterComparisonOptionView())
			};
			// This row has its own flag, separate from RequiresSelection and
			// ShowsBrowserSetupOptions, so both drop-downs can be shown at once.
			printerComparisonComboBox.Bind(Visual.IsVisibleProperty, new Binding("RequiresPrinterComparison"));
			printerComparisonComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("ComparisonOptions"));
			printerComparisonComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedComparison"));
			AutomationProperties.SetName(printerComparisonComboBox, "다른 프로그램 종료 후 출력 결과");
			panel.Children.Add(printerComparisonComboBox);

			return card;
		}
	}
}
