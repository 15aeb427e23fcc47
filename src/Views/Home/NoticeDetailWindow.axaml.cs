/*
 * Shows one notice in a popup with its title, its publish date in local time, and a body that
 * mixes plain text with clickable links. Scrolling is shown with two chevron arrows. The
 * constructor hooks the body ScrollViewer's extent, viewport, offset and size changes to
 * UpdateScrollArrows. That method shows the arrow panel only when the content overflows, and greys
 * each chevron once its direction reaches the end. The arrow buttons move the body in fixed steps,
 * clamped to the valid scroll range.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using welretec.Models;
using welretec.Services;
using welretec.Services.Browser;
using Path = Avalonia.Controls.Shapes.Path;

namespace welretec.Views.Home;

public partial class NoticeDetailWindow : Window
{
    // 슬라이드 화살표 색상. 해당 방향으로 스크롤할 수 있으면
    // 흰색, 끝에 닿았으면 회색. 스크롤/레이아웃 변경 때마다 다시 평가한다.
    private static readonly IBrush ChevronCanScrollBrush =
        Brushes.White;
    private static readonly IBrush ChevronBoundaryBrush =
        new SolidColorBrush(Color.Parse("#d1d3d8"));

    /// <summary>
    /// 1회 클릭당 본문을 이동하는 픽셀 오프셋.
    /// </summary>
    private const double ScrollStepPx = 200.0;

    public NoticeDetailWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 공지카드 클릭으로 띄우는 팝업 — 제목/본문을 채우는 일회성 생성자.
    /// 본문은 NoticeBodyLinks.Split 으로 쪼개 일반 글자는 Run, URL 만 vscode
    /// 식 링크 Button(Carrot500·underline) 으로 넣는다.
    /// </summary>
    public NoticeDetailWindow(NoticeItem notice)
    {
        InitializeComponent();

        TitleText.Text = notice.Title;
        // A null PublishedAt gives an empty string, and the next line then hides the date label.
        PublishedAtText.Text = notice.PublishedAt?.ToLocalTime().ToString("yyyy.MM.dd") ?? string.Empty;
        PublishedAtText.IsVisible = PublishedAtText.Text.Length > 0;
        BuildBodyInlines(notice.Body);

        // 스크롤/레이아웃 변경 시 화살표 색상·가시성 갱신.
        BodyScrollViewer.PropertyChanged += (_, args) =>
        {
            // Only changes to extent, viewport or offset affect the arrows, so every other
            // property change is ignored.
            if (args.Property == ScrollViewer.ExtentProperty
                || args.Property == ScrollViewer.ViewportProperty
                || args.Property == ScrollViewer.OffsetProperty)
            {
                UpdateScrollArrows();
            }
        };
        BodyScrollViewer.SizeChanged += (_, _) => UpdateScrollArrows();
    }

    /// <summary>
    /// 화살표 가시성 + 4-상태 색상 갱신.
    /// </summary>
    private void UpdateScrollArrows()
    {
        if (BodyScrollViewer == null || BodyScrollArrows == null) return;

        var sv = BodyScrollViewer;
        // The 0.5px tolerance stops sub-pixel rounding from showing the arrows; for example, an
        // extent of 300.3 in a viewport of 300 keeps them hidden.
        BodyScrollArrows.IsVisible =
            sv.Extent.Height > sv.Viewport.Height + 0.5;

        UpdateChevronColors(sv, UpChevron, DownChevron);
    }

    private static void UpdateChevronColors(ScrollViewer sv, Path? up, Path? down)
    {
        bool canScrollUp = sv.Offset.Y > 0.5;
        // Example: extent 1000 and viewport 400 give a bottom offset of 600, so an offset of 599.6
        // already counts as the end and turns the down chevron grey.
        bool canScrollDown =
            sv.Offset.Y < sv.Extent.Height - sv.Viewport.Height - 0.5;
        // Either chevron may be null; a missing one is skipped and the other is still coloured.
        if (up != null)
        {
            up.Fill = canScrollUp ? ChevronCanScrollBrush : ChevronBoundaryBrush;
        }
        if (down != null)
        {
            down.Fill = canScrollDown ? ChevronCanScrollBrush : ChevronBoundaryBrush;
        }
    }

    private void OnScrollUpClick(object? sender, RoutedEventArgs e)
    {
        ScrollBy(-ScrollStepPx);
    }

    private void OnScrollDownClick(object? sender, RoutedEventArgs e)
    {
        ScrollBy(ScrollStepPx);
    }

    /// <summary>
    /// 본문을 N픽셀 이동 (1회 클릭당 200px 묶음 이동).
    /// </summary>
    private void ScrollBy(double deltaPx)
    {
        var sv = BodyScrollViewer;
        if (sv == null) return;

        // Outer Max keeps maxY at 0 when the content is shorter than the viewport. With extent
        // 1000 and viewport 400, maxY is 600: 500+200 clamps to 600, and 100-200 clamps to 0.
        double maxY = Math.Max(0.0, sv.Extent.Height - sv.Viewport.Height);
        double targetY = Math.Max(0.0, Math.Min(maxY, sv.Offset.Y + deltaPx));
        sv.Offset = sv.Offset.WithY(targetY);
    }

    private void BuildBodyInlines(string body)
    {
        var inlines = BodyText.Inlines;
        // If Inlines is null the body stays empty.
        if (inlines == null) return;

        foreach (var segment in NoticeBodyLinks.Split(body))
        {
            if (segment.IsLink)
            {
                // vscode 식 underline 텍스트 버튼 — 클릭 시 BrowserLauncher 로 연다.
                var linkButton = CreateLinkButton(segment.Text);
                // InlineUIContainer lets the button flow inside the same text line as the
                // surrounding Runs.
                inlines.Add(new InlineUIContainer(linkButton));
            }
            else
            {
                inlines.Add(new Run(segment.Text));
            }
        }
    }

    /// <summary>
    /// The button is transparent, borderless and unpadded, so only the underlined URL text shows.
    /// If the Carrot500Brush resource isn't found, a fixed colour is used.
    /// </summary>
    private Button CreateLinkButton(string url)
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new TextBlock
            {
                Text = url,
                FontSize = 16,
                TextDecorations = TextDecorations.Underline,
                // 팝업 카드 폭(560) - padding(30×2) 안쪽으로 max 폭 제한
                MaxWidth = 440,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = this.FindResource("Carrot500Brush") as IBrush
                    ?? new SolidColorBrush(Color.Parse("#ff6f0f")),
            },
        };

        // A launch failure is logged as a warning instead of escaping the click handler, so the
        // popup stays open.
        button.Click += (_, _) =>
        {
            try
            {
                BrowserLauncher.OpenUrl(url, false);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Notice", $"공지 링크 열기 실패 — {url}: {ex.Message}");
            }
        };
        return button;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
