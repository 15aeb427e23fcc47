/*
 * Turns left-button presses on the window into either a drag that moves the window or a tap. The
 * press, move and release handlers share the press positions and the drag flag. Only a press sets
 * the start point the other two need, so a move or release without one is ignored.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using welretec.ViewModels.Pip;

namespace welretec.Views.Pip;

/// <summary>항상 위 PIP 타일. 끌면 옮겨지고, 4px 미만으로 움직인 누름은 탭으로 메인 창을 연다.</summary>
public partial class PipWindow : Window
{
    private const int TapThresholdPx = 4;
    private PixelPoint? _pressScreen;
    private PixelPoint _pressWindow;
    private bool _dragging;

    public PipWindow()
    {
        InitializeComponent();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // Screen coordinates are used because the window moves during a drag, so window-relative
        // points would shift under the pointer.
        _pressScreen = this.PointToScreen(e.GetPosition(this));
        _pressWindow = Position;
        _dragging = false;
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_pressScreen is not { } start) return;
        var now = this.PointToScreen(e.GetPosition(this));
        var dx = now.X - start.X;
        var dy = now.Y - start.Y;
        // With dx 3 and dy 2 it stays a tap, while dx 4 starts the drag. After that, every move
        // follows the pointer, even one back near the start.
        if (!_dragging && Math.Abs(dx) < TapThresholdPx && Math.Abs(dy) < TapThresholdPx) return;
        _dragging = true;
        Position = new PixelPoint(_pressWindow.X + dx, _pressWindow.Y + dy);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_pressScreen is null) return;
        _pressScreen = null;
        e.Pointer.Capture(null);
        if (!_dragging)
            (DataContext as PipViewModel)?.HandleTap();
    }
}
