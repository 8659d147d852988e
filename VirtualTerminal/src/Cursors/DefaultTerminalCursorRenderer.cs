/*
 * Draws a white bar cursor that blinks while attached. A dispatcher timer flips _blinkOn every 530
 * ms and asks the control to redraw only while the cursor is visible. MoveTo only stores the cell
 * rectangle, so a new position appears on the next render.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

using VirtualTerminal.Rendering;

namespace VirtualTerminal.Cursors;

public sealed class DefaultTerminalCursorRenderer : TerminalCursorRenderer
{
    private static readonly SolidColorBrush CursorBrush = new SolidColorBrush(Colors.White);
    private static readonly TimeSpan BlinkInterval = TimeSpan.FromMilliseconds(530);
    private readonly DispatcherTimer _blinkTimer;
    private Rect _currentRect;
    private bool _blinkOn = true;

    public DefaultTerminalCursorRenderer()
    {
        // The timer runs its ticks on the dispatcher of the thread that constructs the renderer.
        _blinkTimer = new DispatcherTimer(BlinkInterval, DispatcherPriority.Background, OnBlinkTick, Dispatcher.CurrentDispatcher);
    }

    public override void Attach(TerminalControl control)
    {
        base.Attach(control);
        // Each attach begins in the lit phase, so the cursor shows immediately.
        _blinkOn = true;
        _blinkTimer.Start();
    }

    public override void Detach()
    {
        _blinkTimer.Stop();
        base.Detach();
    }

    public override void MoveTo(Rect cellRect)
    {
        _currentRect = cellRect;
    }

    public override void Render(DrawingContext context)
    {
        if (!IsCursorVisible || !_blinkOn)
        {
            return;
        }

        // The bar is 15% of the cell width with a minimum of 2 px.
        double barWidth = Math.Max(2.0, _currentRect.Width * 0.15);
        Rect bar = new Rect(_currentRect.X, _currentRect.Y, barWidth, _currentRect.Height);
        context.DrawRectangle(CursorBrush, null, bar);
    }

    private void OnBlinkTick(object sender, EventArgs e)
    {
        // The phase keeps flipping while the cursor is hidden, and only the redraw is skipped.
        _blinkOn = !_blinkOn;
        if (IsCursorVisible)
        {
            TerminalControl?.InvalidateVisual();
        }
    }
}
