/*
 * Turns the text stream from a remote host into a grid of cells. Feed decodes runes and passes
 * them to a state machine in Process, Escape and Csi, and DispatchCsi, Execute and Print move the
 * cursor and change attributes and lines. There are two screens, main and alternate, and _lines
 * points at the active one. Only the main screen feeds the scrollback, and only when lines leave
 * its top. The colours and flags set by SGR go into each printed cell and into the background of
 * erased cells.
 */
using System.Globalization;
using System.Text;

namespace VirtualTerminal.Emulation;

/// <summary>
/// The character grid behind a TerminalControl and the VT/xterm parser that writes into it. Plain
/// C# with no WPF types, so it can be tested anywhere. Sequences it does not know are consumed and
/// ignored, never printed.
/// </summary>
internal sealed class TerminalScreen
{
    /// <summary>
    /// Lines kept above the main screen; once the limit is passed, the oldest line is dropped.
    /// </summary>
    private const int ScrollbackLimit = 1000;

    // The VT100 line-drawing set (ESC ( 0) for the characters 0x60 to 0x7E.
    private const string LineDrawing = "◆▒␉␌␍␊°±␤␋┘┐┌└┼⎺⎻─⎼⎽├┤┴┬│≤≥π≠£·";

    /// <summary>
    /// Parser states. Parser state lives in fields, so a sequence split across two Feed calls still
    /// parses.
    /// </summary>
    private enum ParserState
    {
        Ground,
        Escape,
        EscapeIntermediate,
        Csi,
        String,
        StringEscape,
    }

    /// <summary>
    /// Scrollback lines are the arrays that left the main screen, kept at the width they had then.
    /// </summary>
    private readonly List<TerminalCell[]> _scrollback = new();
    private readonly List<int> _parameters = new();
    private TerminalCell[][] _main;
    private TerminalCell[][] _alternate;
    /// <summary>
    /// Either _main or _alternate; every drawing operation writes through this reference.
    /// </summary>
    private TerminalCell[][] _lines;
    private bool _onAlternate;
    /// <summary>
    /// Rows scrolled back into the scrollback, from 0 to ScrollbackCount; kept in range by the
    /// ViewOffset setter and by AddScrollback.
    /// </summary>
    private int _viewOffset;

    private int _foreground;
    private int _background;
    private bool _bold;
    private bool _inverse;
    private bool _autoWrap;
    // Set after printing in the last column: the next character wraps first, as xterm does.
    private bool _wrapPending;
    /// <summary>
    /// Scroll region, inclusive row indices; LineFeed and ReverseIndex scroll only inside it.
    /// </summary>
    private int _top;
    private int _bottom;
    /// <summary>
    /// Null until saved; RestoreCursor does nothing while it is null.
    /// </summary>
    private (int Row, int Column, int Foreground, int Background, bool Bold, bool Inverse)? _savedCursor;

    private ParserState _state;
    private int _currentParameter;
    private bool _hasDigits;
    /// <summary>
    /// '?' or another of &lt; = &gt; seen in the current CSI sequence; '\0' when there is none.
    /// </summary>
    private char _privateMarker;
    private bool _hasIntermediate;
    private char _escapeIntermediate;
    // G0 designated as the line-drawing set by ESC ( 0, and back to ASCII by ESC ( B.
    private bool _lineDrawing;

    /// <summary>
    /// Both screens are allocated here at full size; Reset then fills them and sets every mode to
    /// its default.
    /// </summary>
    public TerminalScreen(int columns, int rows)
    {
        Columns = columns;
        Rows = rows;
        _main = NewLines(rows, columns);
        _alternate = NewLines(rows, columns);
        _lines = _main;
        Reset();
    }

    public int Columns { get; private set; }

    public int Rows { get; private set; }

    public int CursorRow { get; private set; }

    public int CursorColumn { get; private set; }

    /// <summary>Shown or hidden by the remote with ESC[?25h and ESC[?25l.</summary>
    public bool CursorVisible { get; private set; }

    /// <summary>DECCKM (ESC[?1h): arrow keys send ESC O sequences instead of ESC [.</summary>
    public bool ApplicationCursorKeys { get; private set; }

    public bool IsAlternateScreen => _onAlternate;

    /// <summary>Lines kept above the main screen. The alternate screen has none.</summary>
    public int ScrollbackCount => _onAlternate ? 0 : _scrollback.Count;

    /// <summary>How many lines the view is scrolled back into the scrollback; 0 is the bottom.</summary>
    public int ViewOffset
    {
        get => _viewOffset;
        // Setting any value is safe: for example, with 40 scrollback lines, 100 becomes 40 and -5
        // becomes 0.
        set => _viewOffset = Math.Clamp(value, 0, ScrollbackCount);
    }

    /// <summary>A cell of the active screen.</summary>
    public TerminalCell this[int row, int column] => _lines[row][column];

    /// <summary>
    /// The line shown at a row of the view, taking the scroll position into account. Scrollback
    /// lines keep the width they had, which may differ from Columns after a resize.
    /// </summary>
    public TerminalCell[] GetDisplayLine(int row)
    {
        // With ViewOffset 3, view row 0 gives index -3, which reads _scrollback[Count - 3], and
        // view row 3 reads _lines[0].
        int index = row - _viewOffset;
        return index < 0 ? _scrollback[_scrollback.Count + index] : _lines[index];
    }

    /// <summary>The visible lines joined by '\n', each with its trailing spaces trimmed.</summary>
    public string GetText()
    {
        StringBuilder text = new();
        for (int row = 0; row < Rows; row++)
        {
            if (row > 0)
            {
                text.Append('\n');
            }
            // The trailing spaces of each line are cut back to start, so a line of blanks adds
            // nothing after its '\n'.
            int start = text.Length;
            foreach (TerminalCell cell in GetDisplayLine(row))
            {
                // A continuation cell adds "", so a wide character is written once.
                text.Append(cell.Text);
            }
            int end = text.Length;
            while (end > start && text[end - 1] == ' ')
            {
                end--;
            }
            text.Length = end;
        }
        return text.ToString();
    }

    /// <summary>
    /// Decodes one rune at a time, so a character outside the BMP reaches the parser whole.
    /// </summary>
    public void Feed(string text)
    {
        int index = 0;
        while (index < text.Length)
        {
            // A lone surrogate decodes to U+FFFD rather than breaking the grid.
            Rune.DecodeFromUtf16(text.AsSpan(index), out Rune rune, out int consumed);
            index += consumed;
            Process(rune);
        }
    }

    /// <summary>
    /// Keeps what fits. When rows shrink below the cursor, the top lines move into the scrollback
    /// so the cursor line stays on screen.
    /// </summary>
    public void Resize(int columns, int rows)
    {
        // An unchanged size keeps the grid, the scroll region and the cursor as they are.
        if (columns == Columns && rows == Rows)
        {
            return;
        }
        // Example: rows go from 24 to 20 with the cursor on row 22; shift = 22 - 19 = 3, so the
        // three top lines go to the scrollback and the cursor ends on row 19.
        int shift = Math.Max(0, CursorRow - (rows - 1));
        // On the alternate screen the main screen shifts by its own cursor, the one saved on entry.
        int mainShift = _onAlternate ? Math.Max(0, (_savedCursor?.Row ?? 0) - (rows - 1)) : shift;
        for (int row = 0; row < mainShift; row++)
        {
            AddScrollback(_main[row]);
        }
        if (_savedCursor is { } saved)
        {
            _savedCursor = saved with { Row = Math.Max(0, saved.Row - mainShift) };
        }
        // CopyLines starts at the shifted row and cuts or pads every line to the new width.
        _main = CopyLines(_main, mainShift, columns, rows);
        // The alternate screen drops its top rows only while it is the active one; otherwise it
        // keeps its top rows.
        _alternate = CopyLines(_alternate, _onAlternate ? shift : 0, columns, rows);
        _lines = _onAlternate ? _alternate : _main;
        Columns = columns;
        Rows = rows;
        // A resize resets the scroll region to the whole screen.
        _top = 0;
        _bottom = rows - 1;
        SetCursor(CursorRow - shift, CursorColumn);
        // Assigned through the setter, so the offset is clamped against the new scrollback count.
        ViewOffset = _viewOffset;
    }

    private void Process(Rune rune)
    {
        int value = rune.Value;
        // Runes outside the BMP become '\0' here. Escape and the CSI states ignore it, but in
        // Ground they are printed from the rune itself.
        char c = value < 0x10000 ? (char)value : '\0';
        switch (_state)
        {
            case ParserState.Ground:
                if (value == 0x1B)
                {
                    _state = ParserState.Escape;
                }
                else if (value < 0x20)
                {
                    Execute(c);
                }
                else if (value >= 0x7F && value < 0xA0)
                {
                    // DEL and the C1 range are not printable.
                }
                else
                {
                    Print(rune);
                }
                break;
            case ParserState.Escape:
                Escape(c);
                break;
            case ParserState.EscapeIntermediate:
                // ESC ( B and the like: intermediates, then one final character.
                if (c >= 0x30 && c <= 0x7E)
                {
                    _state = ParserState.Ground;
                    // Only a G0 designation changes the character set; '0' selects line drawing
                    // and any other final selects ASCII.
                    if (_escapeIntermediate == '(')
                    {
                        _lineDrawing = c == '0';
                    }
                }
                break;
            case ParserState.Csi:
                Csi(c);
                break;
            case ParserState.String:
                // OSC (title and others), DCS, SOS, PM and APC end with BEL or ESC \.
                if (c == '\a')
                {
                    _state = ParserState.Ground;
                }
                else if (c == 0x1B)
                {
                    _state = ParserState.StringEscape;
                }
                break;
            case ParserState.StringEscape:
                _state = ParserState.Ground;
                // ESC \ is the string terminator and goes back to Ground.
                if (c != '\\')
                {
                    // Any other ESC sequence ends the string and starts afresh.
                    _state = ParserState.Escape;
                    Escape(c);
                }
                break;
        }
    }

    private void Escape(char c)
    {
        _state = ParserState.Ground;
        switch (c)
        {
            case '[':
                _state = ParserState.Csi;
                // Everything the previous CSI sequence left is cleared, so parameters never carry
                // over.
                _parameters.Clear();
                _currentParameter = 0;
                _hasDigits = false;
                _privateMarker = '\0';
                _hasIntermediate = false;
                break;
            case ']':
            case 'P':
            case 'X':
            case '^':
            case '_':
                _state = ParserState.String;
                break;
            case '7':
                SaveCursor();
                break;
            case '8':
                RestoreCursor();
                break;
            case 'M':
                ReverseIndex();
                break;
            case 'c':
                Reset();
                break;
            // ESC ESC starts the escape again instead of printing anything.
            case '\x1B':
                _state = ParserState.Escape;
                break;
            default:
                // Other finals, such as '=' or '>', have no effect and return to Ground.
                if (c >= 0x20 && c <= 0x2F)
                {
                    _state = ParserState.EscapeIntermediate;
                    _escapeIntermediate = c;
                }
                break;
        }
    }

    private void Csi(char c)
    {
        if (c >= '0' && c <= '9')
        {
            // Capped at 65535, so a long run of digits cannot overflow int.
            _currentParameter = Math.Min(_currentParameter * 10 + (c - '0'), 65535);
            _hasDigits = true;
        }
        else if (c == ';' || c == ':')
        {
            // ':' counts like ';', so colon sub-parameters such as 38:2:r:g:b fill the same list
            // as their semicolon forms.
            _parameters.Add(_currentParameter);
            _currentParameter = 0;
            _hasDigits = false;
        }
        else if (c >= '<' && c <= '?')
        {
            _privateMarker = c;
        }
        else if (c >= 0x20 && c <= 0x2F)
        {
            _hasIntermediate = true;
        }
        else if (c >= 0x40 && c <= 0x7E)
        {
            // The last parameter is added only if it was started. ESC[H gives an empty list, and
            // ESC[;5H gives 0 and 5.
            if (_hasDigits || _parameters.Count > 0)
            {
                _parameters.Add(_currentParameter);
            }
            _state = ParserState.Ground;
            // Sequences with intermediates (DECSCUSR, soft reset, ...) are not used here.
            if (!_hasIntermediate)
            {
                DispatchCsi(c);
            }
        }
        else if (c == 0x1B)
        {
            _state = ParserState.Escape;
        }
        else if (c < 0x20)
        {
            // Controls inside a sequence take effect, as in xterm.
            Execute(c);
        }
    }

    private void DispatchCsi(char final)
    {
        // Only set and reset (h and l) act on '?' modes; every listed mode is applied in order, as
        // in ESC[?1049;25h.
        if (_privateMarker == '?')
        {
            if (final == 'h' || final == 'l')
            {
                foreach (int mode in _parameters)
                {
                    SetPrivateMode(mode, final == 'h');
                }
            }
            return;
        }
        // Sequences with any other private marker are ignored.
        if (_privateMarker != '\0')
        {
            return;
        }

        // A missing or zero count means 1, so ESC[A and ESC[0A both move one row.
        int count = Math.Max(1, Parameter(0));
        switch (final)
        {
            case 'A':
                // A cursor at or below the top margin stops at it; one above the region stops at
                // row 0. With _top 5 and the cursor on row 7, ESC[10A ends on row 5.
                SetCursor(Math.Max(CursorRow >= _top ? _top : 0, CursorRow - count), CursorColumn);
                break;
            case 'B':
                // The same rule as 'A', mirrored at the bottom margin.
                SetCursor(Math.Min(CursorRow <= _bottom ? _bottom : Rows - 1, CursorRow + count), CursorColumn);
                break;
            case 'C':
                SetCursor(CursorRow, CursorColumn + count);
                break;
            case 'D':
                SetCursor(CursorRow, CursorColumn - count);
                break;
            case 'E':
                SetCursor(Math.Min(CursorRow <= _bottom ? _bottom : Rows - 1, CursorRow + count), 0);
                break;
            case 'F':
                SetCursor(Math.Max(CursorRow >= _top ? _top : 0, CursorRow - count), 0);
                break;
            case 'G':
                // Columns are 1-based in the sequence, so ESC[5G goes to column index 4.
                SetCursor(CursorRow, count - 1);
                break;
            case 'H':
            case 'f':
                // ESC[H goes to the top left; ESC[3;10H goes to row 2, column 9. SetCursor clamps
                // values beyond the screen.
                SetCursor(count - 1, Math.Max(1, Parameter(1)) - 1);
                break;
            case 'd':
                SetCursor(count - 1, CursorColumn);
                break;
            case 'J':
                EraseInDisplay(Parameter(0));
                break;
            case 'K':
                EraseInLine(Parameter(0));
                break;
            case 'L':
                // Insert and delete line act only while the cursor is inside the scroll region.
                if (CursorRow >= _top && CursorRow <= _bottom)
                {
                    ScrollDown(CursorRow, count);
                    SetCursor(CursorRow, 0);
                }
                break;
            case 'M':
                if (CursorRow >= _top && CursorRow <= _bottom)
                {
                    // keep: false, so deleted lines never reach the scrollback.
                    ScrollUp(CursorRow, count, keep: false);
                    SetCursor(CursorRow, 0);
                }
                break;
            case 'P':
                DeleteCharacters(count);
                break;
            case '@':
                InsertCharacters(count);
                break;
            case 'X':
                EraseCells(CursorRow, CursorColumn, CursorColumn + count);
                break;
            case 'S':
                ScrollUp(_top, count);
                break;
            case 'T':
                ScrollDown(_top, count);
                break;
            case 'r':
                // ESC[r resets to the full screen; ESC[5;10r makes rows 4 to 9 the region.
                SetScrollRegion(count - 1, (Parameter(1) == 0 ? Rows : Parameter(1)) - 1);
                break;
            case 'm':
                SelectGraphicRendition();
                break;
            case 's':
                SaveCursor();
                break;
            case 'u':
                RestoreCursor();
                break;
        }
    }

    private int Parameter(int index)
    {
        // A missing parameter reads as 0.
        return index < _parameters.Count ? _parameters[index] : 0;
    }

    private void Execute(char c)
    {
        switch (c)
        {
            case '\r':
                SetCursor(CursorRow, 0);
                break;
            case '\n':
            case '\v':
            case '\f':
                LineFeed();
                break;
            case '\b':
                SetCursor(CursorRow, CursorColumn - 1);
                break;
            case '\t':
                // Tab stops every eight columns: from column 5 to 8, and from column 79 of 80 it
                // stays at 79.
                SetCursor(CursorRow, Math.Min(Columns - 1, (CursorColumn / 8 + 1) * 8));
                break;
            // BEL and every other control are consumed without effect.
        }
    }

    private void Print(Rune rune)
    {
        // In line-drawing mode 0x60 to 0x7E index the table, so 'q' (0x71, index 17) prints '─'.
        if (_lineDrawing && rune.Value >= 0x60 && rune.Value <= 0x7E)
        {
            rune = new Rune(LineDrawing[rune.Value - 0x60]);
        }
        UnicodeCategory category = Rune.GetUnicodeCategory(rune);
        // A combining mark takes no cell of its own and is attached to the previous character.
        if (category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.EnclosingMark)
        {
            AddMark(rune);
            return;
        }
        int width = IsWide(rune.Value) ? 2 : 1;
        // A wide character that would start in the last column wraps first.
        if (_wrapPending || (width == 2 && _autoWrap && CursorColumn == Columns - 1))
        {
            _wrapPending = false;
            SetCursor(CursorRow, 0);
            LineFeed();
        }
        PutCell(CursorColumn, new TerminalCell(rune, _foreground, _background, _bold, _inverse));
        // A wide character in the last column with auto-wrap off gets no continuation cell.
        if (width == 2 && CursorColumn < Columns - 1)
        {
            PutCell(CursorColumn + 1, new TerminalCell(default, _foreground, _background, _bold, _inverse));
        }
        // Example with 80 columns: a narrow character printed at column 79 leaves the cursor at 79
        // and, with auto-wrap on, sets _wrapPending.
        if (CursorColumn + width < Columns)
        {
            CursorColumn += width;
        }
        else
        {
            CursorColumn = Columns - 1;
            _wrapPending = _autoWrap;
        }
    }

    private void PutCell(int column, TerminalCell cell)
    {
        TerminalCell[] line = _lines[CursorRow];
        // The other half of a wide character that is partly overwritten is blanked, as xterm does.
        if (line[column].IsContinuation && column > 0)
        {
            line[column - 1] = BlankCell();
        }
        if (column + 1 < Columns && line[column + 1].IsContinuation)
        {
            line[column + 1] = BlankCell();
        }
        line[column] = cell;
    }

    /// <summary>A combining mark joins the character before the cursor and takes no cell.</summary>
    private void AddMark(Rune mark)
    {
        // With a wrap pending, the cursor still sits on the last character printed. At column 0
        // without a pending wrap, column is -1 and the mark is dropped.
        int column = _wrapPending ? CursorColumn : CursorColumn - 1;
        // A mark after a wide character goes to its first cell, which holds the character.
        if (column > 0 && _lines[CursorRow][column].IsContinuation)
        {
            column--;
        }
        if (column >= 0)
        {
            TerminalCell cell = _lines[CursorRow][column];
            _lines[CursorRow][column] = cell with { Marks = cell.Marks + mark.ToString() };
        }
    }

    /// <summary>
    /// East Asian Wide and Fullwidth characters, which take two cells: Hangul, CJK, kana, fullwidth
    /// forms and the emoji blocks.
    /// </summary>
    private static bool IsWide(int value)
    {
        // Everything outside these ranges counts as one cell.
        return (value >= 0x1100 && value <= 0x115F)
            || value == 0x2329 || value == 0x232A
            || (value >= 0x2E80 && value <= 0xA4CF && value != 0x303F)
            || (value >= 0xAC00 && value <= 0xD7A3)
            || (value >= 0xF900 && value <= 0xFAFF)
            || (value >= 0xFE10 && value <= 0xFE19)
            || (value >= 0xFE30 && value <= 0xFE6F)
            || (value >= 0xFF00 && value <= 0xFF60)
            || (value >= 0xFFE0 && value <= 0xFFE6)
            || (value >= 0x1F300 && value <= 0x1F64F)
            || (value >= 0x1F680 && value <= 0x1F6C5)
            || (value >= 0x1F900 && value <= 0x1F9FF)
            || (value >= 0x20000 && value <= 0x3FFFD);
    }

    private void SetCursor(int row, int column)
    {
        // Every cursor move passes through here, which clamps it to the screen and clears a
        // pending wrap.
        CursorRow = Math.Clamp(row, 0, Rows - 1);
        CursorColumn = Math.Clamp(column, 0, Columns - 1);
        _wrapPending = false;
    }

    private void LineFeed()
    {
        // At the bottom margin the region scrolls. Below the region the cursor moves down until
        // the last row, where a line feed does nothing.
        if (CursorRow == _bottom)
        {
            ScrollUp(_top, 1);
        }
        else if (CursorRow < Rows - 1)
        {
            CursorRow++;
        }
    }

    private void ReverseIndex()
    {
        // The mirror of LineFeed: at the top margin the region scrolls down.
        if (CursorRow == _top)
        {
            ScrollDown(_top, 1);
        }
        else if (CursorRow > 0)
        {
            CursorRow--;
        }
    }

    /// <summary>
    /// Moves lines from <paramref name="from"/> to the region bottom up by count. Lines scrolled off
    /// the top of the whole main screen go to the scrollback; deleted lines do not.
    /// </summary>
    private void ScrollUp(int from, int count, bool keep = true)
    {
        // A count larger than the region just blanks the whole region.
        count = Math.Min(count, _bottom - from + 1);
        for (int i = 0; i < count; i++)
        {
            // Only lines leaving row 0 of the main screen are kept, so scrolls inside a region
            // that starts lower are lost.
            if (keep && from == 0 && !_onAlternate)
            {
                AddScrollback(_lines[0]);
            }
            // The line arrays themselves move, not their cells, so the line saved above stays
            // untouched and the bottom gets a fresh array.
            Array.Copy(_lines, from + 1, _lines, from, _bottom - from);
            _lines[_bottom] = BlankLine();
        }
    }

    private void ScrollDown(int from, int count)
    {
        // Lines pushed below _bottom are dropped.
        count = Math.Min(count, _bottom - from + 1);
        for (int i = 0; i < count; i++)
        {
            Array.Copy(_lines, from, _lines, from + 1, _bottom - from);
            _lines[from] = BlankLine();
        }
    }

    private void AddScrollback(TerminalCell[] line)
    {
        _scrollback.Add(line);
        // The scrollback never holds more than ScrollbackLimit lines.
        if (_scrollback.Count > ScrollbackLimit)
        {
            _scrollback.RemoveAt(0);
        }
        if (_viewOffset > 0)
        {
            // A view scrolled back stays on the same lines while output arrives, as far as the
            // scrollback still holds them.
            _viewOffset = Math.Min(_viewOffset + 1, _scrollback.Count);
        }
    }

    private void EraseInDisplay(int mode)
    {
        switch (mode)
        {
            // Mode 0 erases from the cursor to the end, 1 from the start to the cursor inclusive,
            // and 2 the whole screen. None of them touch the scrollback.
            case 0:
                EraseCells(CursorRow, CursorColumn, Columns);
                for (int row = CursorRow + 1; row < Rows; row++)
                {
                    _lines[row] = BlankLine();
                }
                break;
            case 1:
                for (int row = 0; row < CursorRow; row++)
                {
                    _lines[row] = BlankLine();
                }
                EraseCells(CursorRow, 0, CursorColumn + 1);
                break;
            case 2:
                for (int row = 0; row < Rows; row++)
                {
                    _lines[row] = BlankLine();
                }
                break;
            case 3:
                // Mode 3 clears only the scrollback and leaves the screen as it is.
                _scrollback.Clear();
                _viewOffset = 0;
                break;
        }
    }

    private void EraseInLine(int mode)
    {
        switch (mode)
        {
            // The line modes follow the screen modes 0 to 2, limited to the cursor's row.
            case 0:
                EraseCells(CursorRow, CursorColumn, Columns);
                break;
            case 1:
                EraseCells(CursorRow, 0, CursorColumn + 1);
                break;
            case 2:
                EraseCells(CursorRow, 0, Columns);
                break;
        }
    }

    private void EraseCells(int row, int from, int to)
    {
        TerminalCell blank = BlankCell();
        // The end is clipped to Columns, so ESC[100X near the right edge stays in range.
        for (int column = from; column < Math.Min(to, Columns); column++)
        {
            _lines[row][column] = blank;
        }
    }

    private void DeleteCharacters(int count)
    {
        TerminalCell[] line = _lines[CursorRow];
        // Example with 80 columns and the cursor at 75: ESC[10P becomes 5, shifts nothing, and
        // blanks columns 75 to 79.
        count = Math.Min(count, Columns - CursorColumn);
        Array.Copy(line, CursorColumn + count, line, CursorColumn, Columns - CursorColumn - count);
        EraseCells(CursorRow, Columns - count, Columns);
    }

    private void InsertCharacters(int count)
    {
        TerminalCell[] line = _lines[CursorRow];
        count = Math.Min(count, Columns - CursorColumn);
        // Cells pushed past the right edge are lost, and the gap opened at the cursor is blanked.
        Array.Copy(line, CursorColumn, line, CursorColumn + count, Columns - CursorColumn - count);
        EraseCells(CursorRow, CursorColumn, CursorColumn + count);
    }

    private void SetScrollRegion(int top, int bottom)
    {
        bottom = Math.Min(bottom, Rows - 1);
        // A region of fewer than two rows is rejected and the old region stays; an accepted one
        // homes the cursor.
        if (top < bottom)
        {
            _top = top;
            _bottom = bottom;
            SetCursor(0, 0);
        }
    }

    private void SetPrivateMode(int mode, bool on)
    {
        switch (mode)
        {
            // DECCKM, read by the control to choose the arrow key sequences.
            case 1:
                ApplicationCursorKeys = on;
                break;
            case 7:
                _autoWrap = on;
                break;
            case 25:
                CursorVisible = on;
                break;
            // Mode 47 switches screens without clearing; 1047 clears the alternate screen on
            // entry.
            case 47:
                SwitchScreen(on, clear: false);
                break;
            case 1047:
                SwitchScreen(on, clear: true);
                break;
            case 1048:
                if (on)
                {
                    SaveCursor();
                }
                else
                {
                    RestoreCursor();
                }
                break;
            case 1049:
                if (on)
                {
                    // 1049 saves the cursor before switching and restores it after switching back,
                    // so the shell's cursor comes back where it was.
                    SaveCursor();
                    SwitchScreen(true, clear: true);
                }
                else
                {
                    SwitchScreen(false, clear: false);
                    RestoreCursor();
                }
                break;
        }
    }

    private void SwitchScreen(bool alternate, bool clear)
    {
        // Switching to the screen that is already active changes nothing, so it does not clear
        // again.
        if (alternate == _onAlternate)
        {
            return;
        }
        _onAlternate = alternate;
        _lines = alternate ? _alternate : _main;
        // The alternate screen has no scrollback, so the view always returns to the bottom.
        _viewOffset = 0;
        if (alternate && clear)
        {
            for (int row = 0; row < Rows; row++)
            {
                _lines[row] = BlankLine();
            }
        }
    }

    private void SelectGraphicRendition()
    {
        // ESC[m with no parameters means ESC[0m, a full reset of the attributes.
        if (_parameters.Count == 0)
        {
            _parameters.Add(0);
        }
        for (int i = 0; i < _parameters.Count; i++)
        {
            int code = _parameters[i];
            switch (code)
            {
                case 0:
                    _foreground = TerminalCell.DefaultColor;
                    _background = TerminalCell.DefaultColor;
                    _bold = false;
                    _inverse = false;
                    break;
                case 1:
                    _bold = true;
                    break;
                case 22:
                    _bold = false;
                    break;
                case 7:
                    _inverse = true;
                    break;
                case 27:
                    _inverse = false;
                    break;
                case >= 30 and <= 37:
                    _foreground = PaletteColor(code - 30);
                    break;
                case 39:
                    _foreground = TerminalCell.DefaultColor;
                    break;
                case >= 40 and <= 47:
                    _background = PaletteColor(code - 40);
                    break;
                case 49:
                    _background = TerminalCell.DefaultColor;
                    break;
                case >= 90 and <= 97:
                    _foreground = PaletteColor(code - 90 + 8);
                    break;
                case >= 100 and <= 107:
                    _background = PaletteColor(code - 100 + 8);
                    break;
                case 38:
                case 48:
                    int? color = null;
                    // 38;5;n picks from the palette and 38;2;r;g;b gives a direct colour. Either
                    // form skips its extra parameters; an incomplete form changes nothing and its
                    // parameters are read as codes.
                    if (Parameter(i + 1) == 5 && i + 2 < _parameters.Count)
                    {
                        color = PaletteColor(Math.Min(255, _parameters[i + 2]));
                        i += 2;
                    }
                    else if (Parameter(i + 1) == 2 && i + 4 < _parameters.Count)
                    {
                        // Example: 38;2;255;128;0 packs to 0xFF8000.
                        color = (Math.Min(255, _parameters[i + 2]) << 16)
                            | (Math.Min(255, _parameters[i + 3]) << 8)
                            | Math.Min(255, _parameters[i + 4]);
                        i += 4;
                    }
                    if (color is int value)
                    {
                        if (code == 38)
                        {
                            _foreground = value;
                        }
                        else
                        {
                            _background = value;
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>The xterm 256-colour palette as 0xRRGGBB.</summary>
    internal static int PaletteColor(int index)
    {
        // Indices 0 to 7 are the colours selected by SGR 30 to 37 and 40 to 47; 8 to 15 are the
        // ones SGR 90 to 97 and 100 to 107 select.
        if (index < 16)
        {
            return Ansi16[index];
        }
        if (index < 232)
        {
            // 6x6x6 cube: 16 + 36r + 6g + b, each level 0 or 55 + 40n.
            int cube = index - 16;
            // Example: index 196 gives cube 180, so r = 5, g = 0, b = 0, which is 0xFF0000.
            return (CubeLevel(cube / 36) << 16) | (CubeLevel(cube / 6 % 6) << 8) | CubeLevel(cube % 6);
        }
        // 24 grays from 232 to 255: 232 gives 8 and 255 gives 238 per channel.
        int gray = 8 + (index - 232) * 10;
        return (gray << 16) | (gray << 8) | gray;
    }

    private static readonly int[] Ansi16 =
    {
        0x000000, 0xCD0000, 0x00CD00, 0xCDCD00, 0x0000EE, 0xCD00CD, 0x00CDCD, 0xE5E5E5,
        0x7F7F7F, 0xFF0000, 0x00FF00, 0xFFFF00, 0x5C5CFF, 0xFF00FF, 0x00FFFF, 0xFFFFFF,
    };

    private static int CubeLevel(int level)
    {
        return level == 0 ? 0 : 55 + level * 40;
    }

    private void SaveCursor()
    {
        // The attributes are saved with the position, as in DECSC; the scroll region and modes are
        // not.
        _savedCursor = (CursorRow, CursorColumn, _foreground, _background, _bold, _inverse);
    }

    private void RestoreCursor()
    {
        if (_savedCursor is { } saved)
        {
            // SetCursor clamps, so a position saved before a shrinking resize still lands on
            // screen.
            SetCursor(saved.Row, saved.Column);
            (_foreground, _background, _bold, _inverse) = (saved.Foreground, saved.Background, saved.Bold, saved.Inverse);
        }
    }

    private void Reset()
    {
        // Full reset (ESC c and construction): clears the scrollback, leaves the alternate screen,
        // and restores every mode and attribute.
        _scrollback.Clear();
        _onAlternate = false;
        _lines = _main;
        _viewOffset = 0;
        _foreground = TerminalCell.DefaultColor;
        // Reset before the loop below, so BlankLine fills both screens with the default
        // background.
        _background = TerminalCell.DefaultColor;
        _bold = false;
        _inverse = false;
        _autoWrap = true;
        _lineDrawing = false;
        _top = 0;
        _bottom = Rows - 1;
        _savedCursor = null;
        CursorVisible = true;
        ApplicationCursorKeys = false;
        for (int row = 0; row < Rows; row++)
        {
            _main[row] = BlankLine();
            _alternate[row] = BlankLine();
        }
        SetCursor(0, 0);
    }

    private TerminalCell BlankCell()
    {
        // Erased cells take the current background, as xterm does.
        return TerminalCell.Blank with { Background = _background };
    }

    private TerminalCell[] BlankLine()
    {
        TerminalCell[] line = new TerminalCell[Columns];
        // TerminalCell is a struct, so every cell receives its own copy.
        Array.Fill(line, BlankCell());
        return line;
    }

    private static TerminalCell[][] NewLines(int rows, int columns)
    {
        TerminalCell[][] lines = new TerminalCell[rows][];
        for (int row = 0; row < rows; row++)
        {
            lines[row] = new TerminalCell[columns];
            // Static and unaware of the current background, so new grids always start with plain
            // blanks.
            Array.Fill(lines[row], TerminalCell.Blank);
        }
        return lines;
    }

    private static TerminalCell[][] CopyLines(TerminalCell[][] source, int firstRow, int columns, int rows)
    {
        TerminalCell[][] lines = NewLines(rows, columns);
        // Copies up to rows lines starting at firstRow; lines past the source stay blank, and
        // longer lines are cut to columns.
        for (int row = 0; row < rows && firstRow + row < source.Length; row++)
        {
            TerminalCell[] from = source[firstRow + row];
            Array.Copy(from, lines[row], Math.Min(columns, from.Length));
        }
        return lines;
    }
}
