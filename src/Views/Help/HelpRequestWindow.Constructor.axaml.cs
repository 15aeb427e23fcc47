using Avalonia.Controls;
using Avalonia.Controls.Templates;
using welretec.ViewModels.Help;

namespace welretec.Views.Help
{
    public partial class HelpRequestWindow : Window
    {
        public HelpRequestWindow()
        {
            // 생성된 InitializeComponent 가 .axaml 을 읽고 이름 붙은 컨트롤(ChecklistItems 등)을 채운다.
            InitializeComponent();
            // 체크리스트 카드는 HelpRequestWindow.ChecklistItem.axaml.cs 의 CreateChecklistItemView 가 그린다(FindResource 를 쓰므로 인스턴스 메서드).
            ChecklistItems.ItemTemplate = new FuncDataTemplate<HelpCheckItem>((_, _) => CreateChecklistItemView());
            Closing += OnWindowClosing;
            KeyDown += OnWindowKeyDown;
        }
    }
}
