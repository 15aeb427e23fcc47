/*
 * Builds the text-only item views for this window's lists and combo boxes, each a TextBlock whose
 * Text is bound by path to one property of the item it shows.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace welretec.Views.Help
{
    public partial class HelpRequestWindow : Window
    {
        /// <summary>
        /// Shared static template; every build creates a fresh TextBlock, ignoring the item
        /// argument and relying on the data context instead.
        /// </summary>
        private static readonly FuncDataTemplate<object> TitleItemTemplate =
            new FuncDataTemplate<object>((item, scope) => CreateBoundTextBlock("Title"));

        private static readonly FuncDataTemplate<object> DescriptionItemTemplate =
            new FuncDataTemplate<object>((item, scope) => CreateBoundTextBlock("Description"));

        /// <summary>브라우저 설정 결과 콤보의 한 줄(선택지 Label).</summary>
        private static Control CreateBrowserSetupOptionView() => CreateBoundTextBlock("Label");

        /// <summary>다른 프로그램 종료 후 출력 결과 콤보의 한 줄(선택지 Label).</summary>
        private static Control CreatePrinterComparisonOptionView() => CreateBoundTextBlock("Label");

        /// <summary>
        /// The path is only checked at runtime, so a misspelled name compiles but shows no text.
        /// </summary>
        private static Control CreateBoundTextBlock(string propertyPath)
        {
            var textBlock = new TextBlock();
            // A Binding with no source reads from the TextBlock's data context, such as the combo
            // option whose Label is shown.
            textBlock.Bind(TextBlock.TextProperty, new Binding(propertyPath));
            return textBlock;
        }
    }
}
