using System.Windows;
using System.Windows.Media;

namespace VirtualTerminal.Rendering;

/// <summary>
/// Draws the cursor of a TerminalControl. The control attaches it, tells it the cursor cell on each
/// move, and calls Render after the text is drawn.
/// </summary>
public abstract class TerminalCursorRenderer
{
    /// <summary>The control this renderer is attached to, or null while detached.</summary>
    public TerminalControl? TerminalControl { get; private set; }

    public virtual void Attach(TerminalControl control)
    {
        TerminalControl = control;
    }

    public virtual void Detach()
    {
        TerminalControl = null;
    }

    public abstract void MoveTo(Rect cellRect);

    public abstract void Render(DrawingContext context);

    /// <summary>False while detached or while the remote has hidden the cursor (ESC[?25l).</summary>
    protected bool IsCursorVisible => TerminalControl?.IsCursorVisible ?? false;

    /// <summary>The control's background colour; black when the brush is not a solid colour.</summary>
    protected Color BackgroundColor => (TerminalControl?.Background as SolidColorBrush)?.Color ?? Colors.Black;
}
