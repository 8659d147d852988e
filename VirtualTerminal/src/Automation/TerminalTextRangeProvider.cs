/*
 * Implements a UI Automation text range over one immutable string snapshot, using half-open
 * character offsets [_start, _end). Move and MoveEndpointByUnit step endpoints through
 * MoveEndpointByUnitImpl, which relies on the word and line helpers at the bottom.
 * ExpandToEnclosingUnit uses the same helpers to widen a range to whole words, lines or the
 * document. Ranges interact only with other TerminalTextRangeProvider instances, and methods given
 * any other range type throw. Selection, scrolling, attributes and bounding rectangles are left
 * empty or do nothing.
 */
using System;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Automation.Text;

namespace VirtualTerminal.Automation;

internal sealed class TerminalTextRangeProvider : ITextRangeProvider
{
    private readonly TerminalControlAutomationPeer _peer;
    private readonly string _text;
    private int _start;
    /// <summary>
    /// Half-open offsets into _text. The constructor and the endpoint moves keep _start no greater
    /// than _end.
    /// </summary>
    private int _end;

    public TerminalTextRangeProvider(TerminalControlAutomationPeer peer, string text, int start, int end)
    {
        _peer = peer;
        _text = text;
        _start = Math.Clamp(start, 0, text.Length);
        // The end is raised to the start before clamping, so reversed input becomes an empty
        // range: start 5 with end 2 over a 10-character text gives 5..5.
        _end = Math.Clamp(Math.Max(start, end), 0, text.Length);
    }

    public ITextRangeProvider Clone()
    {
        return new TerminalTextRangeProvider(_peer, _text, _start, _end);
    }

    public bool Compare(ITextRangeProvider range)
    {
        // Two ranges are equal only when they share the same peer, hold equal snapshot text and
        // have the same offsets. A range of any other type is never equal.
        return range is TerminalTextRangeProvider other
            && ReferenceEquals(_peer, other._peer)
            && _text == other._text
            && _start == other._start
            && _end == other._end;
    }

    public int CompareEndpoints(TextPatternRangeEndpoint endpoint, ITextRangeProvider targetRange, TextPatternRangeEndpoint targetEndpoint)
    {
        if (targetRange is not TerminalTextRangeProvider other)
        {
            throw new ArgumentException("Range must belong to the same terminal peer.", nameof(targetRange));
        }
        int left = endpoint == TextPatternRangeEndpoint.Start ? _start : _end;
        int right = targetEndpoint == TextPatternRangeEndpoint.Start ? other._start : other._end;
        // The result is negative, zero or positive as the chosen endpoint lies before, at or after
        // the target endpoint.
        return left.CompareTo(right);
    }

    public void ExpandToEnclosingUnit(TextUnit unit)
    {
        switch (unit)
        {
            case TextUnit.Character:
                return;
            case TextUnit.Word:
                // A backward word boundary also passes the whitespace before the word. In "foo
                // bar", an empty range at 5 becomes 3..7, which includes the space before "bar".
                _start = MoveToWordBoundary(_start, -1);
                _end = MoveToWordBoundary(_end, 1);
                break;
            case TextUnit.Line:
            case TextUnit.Paragraph:
                // A line includes its trailing '\n': in "ab\ncd", position 1 expands to 0..3. A
                // non-empty range ends on its last character's line, so 0..3 stays 0..3.
                _start = StartOfLine(_start);
                _end = EndOfLine(_end > _start ? _end - 1 : _end);
                break;
            case TextUnit.Document:
            case TextUnit.Page:
            // Document, Page and any unit not listed above, such as Format, widen the range to the
            // whole text.
            default:
                _start = 0;
                _end = _text.Length;
                break;
        }
    }

    public ITextRangeProvider FindAttribute(int attribute, object value, bool backward)
    {
        // No text attributes are supported, so every search reports no match.
        return null;
    }

    public ITextRangeProvider FindText(string text, bool backward, bool ignoreCase)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        StringComparison comparison = ignoreCase
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        int rangeLength = _end - _start;
        // An empty range contains no text and therefore finds nothing.
        if (rangeLength <= 0)
        {
            return null;
        }

        if (backward)
        {
            int searchFrom = _end - 1;
            // Starting at _end - 1 and scanning rangeLength characters limits matches to this
            // range and returns the last one. In "abab" with range 0..4, searching backward for
            // "ab" returns 2..4.
            int index = _text.LastIndexOf(text, searchFrom, rangeLength, comparison);
            if (index < 0)
            {
                return null;
            }
            return new TerminalTextRangeProvider(_peer, _text, index, index + text.Length);
        }
        else
        {
            // Returns the first match inside this range as a new range and leaves this range
            // unchanged.
            int index = _text.IndexOf(text, _start, rangeLength, comparison);
            if (index < 0)
            {
                return null;
            }
            return new TerminalTextRangeProvider(_peer, _text, index, index + text.Length);
        }
    }

    public object GetAttributeValue(int attribute)
    {
        return null;
    }

    public double[] GetBoundingRectangles()
    {
        return Array.Empty<double>();
    }

    public IRawElementProviderSimple[] GetChildren()
    {
        return Array.Empty<IRawElementProviderSimple>();
    }

    public IRawElementProviderSimple GetEnclosingElement()
    {
        // The terminal peer is the only element, and a range has no children.
        return _peer.GetRawProvider();
    }

    public string GetText(int maxLength)
    {
        int length = _end - _start;
        // A negative maxLength means no limit. For a range 2..10 with maxLength 3, the result is
        // the three characters starting at offset 2.
        if (maxLength >= 0)
        {
            length = Math.Min(length, maxLength);
        }
        return length == 0 ? string.Empty : _text.Substring(_start, length);
    }

    public int Move(TextUnit unit, int count)
    {
        if (count == 0)
        {
            return 0;
        }
        // Both endpoints move by the same unit and count. The reported count comes from the start
        // endpoint only.
        int moved = MoveEndpointByUnitImpl(ref _start, unit, count, out bool startBoundary);
        MoveEndpointByUnitImpl(ref _end, unit, count, out bool endBoundary);

        if (unit == TextUnit.Document && count != 0)
        {
            // A Document move collapses the range to the start or end of the text. It reports 0
            // when either endpoint was already at that boundary, and 1 otherwise.
            _start = count < 0 ? 0 : _text.Length;
            _end = _start;
            return startBoundary || endBoundary ? 0 : 1;
        }

        return moved;
    }

    public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count)
    {
        if (count == 0)
        {
            return 0;
        }

        int moved;
        if (endpoint == TextPatternRangeEndpoint.Start)
        {
            moved = MoveEndpointByUnitImpl(ref _start, unit, count, out _);
            // Moving the start past the end drags the end along with it. For example, range 2..3
            // moved by two characters at its start becomes 4..4.
            _end = Math.Max(_end, _start);
        }
        else
        {
            moved = MoveEndpointByUnitImpl(ref _end, unit, count, out _);
            _start = Math.Min(_start, _end);
        }
        return moved;
    }

    public void MoveEndpointByRange(
        TextPatternRangeEndpoint endpoint,
        ITextRangeProvider targetRange,
        TextPatternRangeEndpoint targetEndpoint)
    {
        if (targetRange is not TerminalTextRangeProvider other)
        {
            throw new ArgumentException("Range must belong to the same terminal peer.", nameof(targetRange));
        }

        int target = targetEndpoint == TextPatternRangeEndpoint.Start ? other._start : other._end;
        if (endpoint == TextPatternRangeEndpoint.Start)
        {
            _start = target;
            // When the endpoints cross, the range collapses onto the moved endpoint.
            if (_start > _end)
            {
                _end = _start;
            }
        }
        else
        {
            _end = target;
            if (_end < _start)
            {
                _start = _end;
            }
        }
    }

    /// <summary>
    /// The peer reports SupportedTextSelection.None, so the selection calls and ScrollIntoView
    /// change nothing.
    /// </summary>
    public void Select()
    {
    }

    public void AddToSelection()
    {
    }

    public void RemoveFromSelection()
    {
    }

    public void ScrollIntoView(bool alignToTop)
    {
    }

    /// <summary>
    /// Steps one unit at a time, up to the absolute value of count, and stops as soon as a step
    /// does not move the endpoint. It then sets hitBoundary and returns the signed number of steps
    /// taken. In "abc", moving endpoint 1 by -5 characters reaches 0 after one step, sets
    /// hitBoundary on the next step and returns -1.
    /// </summary>
    private int MoveEndpointByUnitImpl(ref int endpoint, TextUnit unit, int count, out bool hitBoundary)
    {
        hitBoundary = false;
        int direction = Math.Sign(count);
        int remaining = Math.Abs(count);
        int moved = 0;

        while (remaining > 0)
        {
            int next;
            switch (unit)
            {
                case TextUnit.Character:
                    // The text's ends stop the steps, so a move past them reports what was moved.
                    next = Math.Clamp(endpoint + direction, 0, _text.Length);
                    break;
                case TextUnit.Word:
                    next = MoveToWordBoundary(endpoint, direction);
                    // Punctuation is no word, so a step from it passes one character instead.
                    if (next == endpoint)
                    {
                        next = Math.Clamp(endpoint + direction, 0, _text.Length);
                    }
                    break;
                case TextUnit.Line:
                case TextUnit.Paragraph:
                    next = MoveToLineBoundary(endpoint, direction);
                    break;
                case TextUnit.Document:
                    // A Document step jumps straight to one end, so any step after the first hits
                    // the boundary.
                    next = direction < 0 ? 0 : _text.Length;
                    break;
                default:
                    // Units with no case of their own, such as Format and Page, step one character
                    // at a time.
                    next = Math.Clamp(endpoint + direction, 0, _text.Length);
                    break;
            }
            if (next == endpoint)
            {
                hitBoundary = true;
                break;
            }
            endpoint = next;
            moved++;
            remaining--;
        }

        // Clamping at the end keeps the offset within the text whatever a step produced.
        endpoint = Math.Clamp(endpoint, 0, _text.Length);
        return moved * direction;
    }

    private int StartOfLine(int position)
    {
        if (position <= 0)
        {
            return 0;
        }
        // Searching from position - 1 lets a position just after a '\n' count as the start of its
        // own line. In "ab\ncd", position 3 finds the '\n' at 2 and returns 3.
        int previous = _text.LastIndexOf('\n', position - 1);
        return previous < 0 ? 0 : previous + 1;
    }

    private int EndOfLine(int position)
    {
        if (position >= _text.Length)
        {
            return _text.Length;
        }
        // A line ends just past the next '\n' at or after position. The last line, if it has no
        // '\n', ends at the text length.
        int next = _text.IndexOf('\n', position);
        return next < 0 ? _text.Length : next + 1;
    }

    /// <summary>
    /// A backward move uses the same rule as StartOfLine, and a forward move uses the same rule as
    /// EndOfLine. In "ab\ncd", moving forward from 0 gives 3.
    /// </summary>
    private int MoveToLineBoundary(int position, int direction)
    {
        if (direction < 0)
        {
            if (position <= 0)
            {
                return 0;
            }
            int previous = _text.LastIndexOf('\n', position - 1);
            return previous < 0 ? 0 : previous + 1;
        }
        if (position >= _text.Length)
        {
            return _text.Length;
        }
        int next = _text.IndexOf('\n', position);
        return next < 0 ? _text.Length : next + 1;
    }

    private int MoveToWordBoundary(int position, int direction)
    {
        if (direction < 0)
        {
            // Going backward skips word characters and then the whitespace before them. In "foo
            // bar", moving from 7 goes to 4 and then to 3.
            while (position > 0 && IsWordChar(_text[position - 1]))
            {
                position--;
            }
            while (position > 0 && char.IsWhiteSpace(_text[position - 1]))
            {
                position--;
            }
            return position;
        }
        // forward
        while (position < _text.Length && char.IsWhiteSpace(_text[position]))
        {
            position++;
        }
        while (position < _text.Length && IsWordChar(_text[position]))
        {
            position++;
        }
        return position;
    }

    private static bool IsWordChar(char c)
    {
        // Letters, digits and '_' make up words. Any other non-whitespace character stops both
        // loops in MoveToWordBoundary.
        return char.IsLetterOrDigit(c) || c == '_';
    }
}
