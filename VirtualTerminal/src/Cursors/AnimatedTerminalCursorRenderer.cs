/*
 * Draws a bar cursor that glides from its previous cell to its new cell. MoveTo records the start
 * and target rectangles and starts a dispatcher timer, and each tick invalidates the control until
 * the glide's progress reaches 1. Render then interpolates the current rectangle with a cosine
 * ease and fills a quadrilateral between the moving bar and the target bar. The first MoveTo after
 * Attach places the cursor without a glide, and MaxGlideCells can make long jumps snap instead of
 * glide. The cursor color is the inverse of the background color.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

using VirtualTerminal.Rendering;

namespace VirtualTerminal.Cursors;

public sealed class AnimatedTerminalCursorRenderer : TerminalCursorRenderer
{
    private readonly DispatcherTimer _timer;
    private Rect _start;
    private Rect _target;
    private DateTime _animationStartUtc;
    private bool _hasTarget;
    private bool _animating;
    private SolidColorBrush _brush;
    private Color _brushSource;

    public TimeSpan AnimationDuration { get; set; } = TimeSpan.FromMilliseconds(120);

    public TimeSpan FrameInterval { get; set; } = TimeSpan.FromMilliseconds(32);

    /// <summary>
    /// Zero or any negative value disables the limit. A positive value is the largest distance,
    /// counted as columns plus rows, that still glides.
    /// </summary>
    public double MaxGlideCells { get; set; } = -1;

    public AnimatedTerminalCursorRenderer()
    {
        // This DispatcherTimer overload starts the timer at once. Its first tick finds no glide,
        // so Progress returns 1 and OnTick stops the timer.
        _timer = new DispatcherTimer(FrameInterval, DispatcherPriority.Background, OnTick, Dispatcher.CurrentDispatcher);
    }

    public override void Attach(TerminalControl control)
    {
        base.Attach(control);
        // After a reattach, the next MoveTo places the cursor directly rather than gliding from an
        // old position.
        _hasTarget = false;
        _animating = false;
    }

    public override void Detach()
    {
        _timer.Stop();
        base.Detach();
    }

    public override void MoveTo(Rect cellRect)
    {
        if (!_hasTarget)
        {
            _start = _target = cellRect;
            _hasTarget = true;
            return;
        }

        if (MaxGlideCells > 0)
        {
            double cellWidth = _target.Width;
            double cellHeight = _target.Height;
            // Distance is measured in cells using the current target's size, and a zero-size cell
            // counts as infinitely far. With 8x16 cells, a move of 40 px right and 32 px down is 5
            // + 2 = 7 cells, which snaps when MaxGlideCells is 4.
            double columns = cellWidth > 0 ? Math.Abs(cellRect.X - _target.X) / cellWidth : double.MaxValue;
            double rows = cellHeight > 0 ? Math.Abs(cellRect.Y - _target.Y) / cellHeight : double.MaxValue;
            if (columns + rows > MaxGlideCells)
            {
                _timer.Stop();
                _start = _target = cellRect;
                _animating = false;
                TerminalControl?.InvalidateVisual();
                return;
            }
        }

        // Retargeting during a glide starts the new glide from the position drawn at that moment,
        // so the cursor does not jump back.
        _start = _animating ? Interpolate(_start, _target, Ease(Progress())) : _target;
        _target = cellRect;
        _animationStartUtc = DateTime.UtcNow;
        _animating = true;
        // Read at each glide, so a FrameInterval set after construction takes effect.
        _timer.Interval = FrameInterval;
        _timer.Start();
        TerminalControl?.InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        // A hidden cursor draws nothing, and nothing is drawn before the first MoveTo.
        if (!IsCursorVisible || !_hasTarget)
        {
            return;
        }

        Brush brush = CursorBrush();
        if (_animating)
        {
            Rect current = Interpolate(_start, _target, Ease(Progress()));
            // The quadrilateral joins the top-left corners of the two bars and their bottom-right
            // corners, which paints a trail between the two positions.
            DrawQuadrilateral(context, current, _target, brush);
            DrawBar(context, current, brush);
            DrawBar(context, _target, brush);
            return;
        }

        DrawBar(context, _target, brush);
    }

    private void OnTick(object sender, EventArgs e)
    {
        // Once progress reaches 1 the timer stops. The final invalidation still draws the settled
        // bar.
        if (Progress() >= 1)
        {
            _animating = false;
            _timer.Stop();
        }
        TerminalControl?.InvalidateVisual();
    }

    private double Progress()
    {
        if (!_animating)
        {
            return 1;
        }
        // Dividing one TimeSpan by another gives their ratio, so 60 ms elapsed out of 120 ms gives
        // 0.5.
        return Math.Min(1, (DateTime.UtcNow - _animationStartUtc) / AnimationDuration);
    }

    private static double Ease(double t)
    {
        // Cosine easing is slow at both ends: 0 gives 0, 0.25 gives about 0.146, 0.5 gives 0.5 and
        // 1 gives 1.
        return (1 - Math.Cos(Math.PI * t)) / 2;
    }

    private static Rect Interpolate(Rect a, Rect b, double t)
    {
        return new Rect(
            a.X + (b.X - a.X) * t,
            a.Y + (b.Y - a.Y) * t,
            a.Width + (b.Width - a.Width) * t,
            a.Height + (b.Height - a.Height) * t);
    }

    private Brush CursorBrush()
    {
        // The brush is rebuilt only when the background color changes.
        if (_brush == null || _brushSource != BackgroundColor)
        {
            _brushSource = BackgroundColor;
            _brush = new SolidColorBrush(Invert(BackgroundColor));
        }
        return _brush;
    }

    private static Color Invert(Color c)
    {
        // Each channel is bitwise inverted and alpha is forced opaque. White becomes black, and
        // (0x20, 0x40, 0x80) becomes (0xDF, 0xBF, 0x7F).
        return Color.FromArgb(255, (byte)~c.R, (byte)~c.G, (byte)~c.B);
    }

    private static double BarWidth(Rect cellRect)
    {
        // The bar is 15% of the cell width with a 2 px minimum, so an 8 px cell gets 2 px and a 20
        // px cell gets 3 px.
        return Math.Max(2.0, cellRect.Width * 0.15);
    }

    private static void DrawBar(DrawingContext context, Rect cellRect, Brush brush)
    {
        context.DrawRectangle(brush, null, new Rect(cellRect.X, cellRect.Y, BarWidth(cellRect), cellRect.Height));
    }

    private static void DrawQuadrilateral(DrawingContext context, Rect a, Rect b, Brush brush)
    {
        StreamGeometry geometry = new StreamGeometry();
        using (StreamGeometryContext geometryContext = geometry.Open())
        {
            geometryContext.BeginFigure(new Point(a.X, a.Y), true, true);
            geometryContext.LineTo(new Point(b.X, b.Y), true, false);
            geometryContext.LineTo(new Point(b.X + BarWidth(b), b.Y + b.Height), true, false);
            geometryContext.LineTo(new Point(a.X + BarWidth(a), a.Y + a.Height), true, false);
        }
        context.DrawGeometry(brush, null, geometry);
    }
}
