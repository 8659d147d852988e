/*
 * Exposes the terminal control to UI Automation as a keyboard-focusable Document element that
 * implements the Text pattern. It keeps one string snapshot taken from GetAccessibleText. Every
 * range it hands out is a TerminalTextRangeProvider built over that snapshot. UpdateText refreshes
 * the snapshot and, only when the text changed, raises a Value property change and a TextChanged
 * event. The element supports no text selection, and position queries map to the whole document.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Automation.Text;

namespace VirtualTerminal.Automation;

internal sealed class TerminalControlAutomationPeer : FrameworkElementAutomationPeer, ITextProvider
{
    /// <summary>
    /// Range providers capture this string when they are created, so ranges made before an
    /// UpdateText keep reading the older text.
    /// </summary>
    private string _text = string.Empty;

    public TerminalControlAutomationPeer(TerminalControl owner)
        : base(owner)
    {
        // Takes the first snapshot. Because _text starts empty, a non-empty initial text also
        // raises the change events here.
        UpdateText();
    }

    private TerminalControl TerminalControl => (TerminalControl)Owner;

    protected override AutomationControlType GetAutomationControlTypeCore()
    {
        return AutomationControlType.Document;
    }

    protected override string GetClassNameCore()
    {
        return nameof(TerminalControl);
    }

    protected override string GetNameCore()
    {
        string title = TerminalControl.Session?.Title;
        // With a session titled "bash" the name is "Terminal - bash". A null session or an empty
        // title gives "Terminal".
        return string.IsNullOrEmpty(title) ? "Terminal" : $"Terminal - {title}";
    }

    public override object GetPattern(PatternInterface patternInterface)
    {
        // The peer serves as its own ITextProvider, and every other pattern request goes to the
        // base class.
        return patternInterface == PatternInterface.Text ? this : base.GetPattern(patternInterface);
    }

    protected override string GetAutomationIdCore()
    {
        return nameof(TerminalControl);
    }

    protected override bool IsContentElementCore()
    {
        return true;
    }

    protected override bool IsControlElementCore()
    {
        return true;
    }

    protected override bool IsKeyboardFocusableCore()
    {
        return true;
    }

    /// <summary>
    /// Each read builds a fresh range covering the whole snapshot, from 0 to _text.Length.
    /// </summary>
    public ITextRangeProvider DocumentRange => new TerminalTextRangeProvider(this, _text, 0, _text.Length);

    public SupportedTextSelection SupportedTextSelection => SupportedTextSelection.None;

    public ITextRangeProvider[] GetSelection()
    {
        return Array.Empty<ITextRangeProvider>();
    }

    public ITextRangeProvider[] GetVisibleRanges()
    {
        // No viewport clipping is done, so the whole snapshot is reported as the one visible
        // range.
        return new ITextRangeProvider[] { DocumentRange };
    }

    public ITextRangeProvider RangeFromChild(IRawElementProviderSimple childElement)
    {
        return null;
    }

    public ITextRangeProvider RangeFromPoint(Point screenLocation)
    {
        // Screen coordinates are not mapped to a character, so any point yields the whole
        // document.
        return DocumentRange;
    }

    internal void UpdateText()
    {
        string newText = TerminalControl.GetAccessibleText();
        // Equal text skips both events, so repeated calls with unchanged content stay silent.
        if (_text == newText)
        {
            return;
        }

        string oldText = _text;
        _text = newText;
        // The old text is kept before the overwrite so that it can be passed as the previous value
        // of the property change.
        RaisePropertyChangedEvent(ValuePatternIdentifiers.ValueProperty, oldText, newText);
        AutomationInteropProvider.RaiseAutomationEvent(
            TextPattern.TextChangedEvent,
            ProviderFromPeer(this),
            new AutomationEventArgs(TextPattern.TextChangedEvent));
    }

    /// <summary>
    /// Range providers call this to report the terminal peer as their enclosing element.
    /// </summary>
    internal IRawElementProviderSimple GetRawProvider()
    {
        return ProviderFromPeer(this);
    }
}
