/*
 * Tests TerminalScreen by feeding text and escape sequences and reading back GetText, the cursor,
 * single cells and the scrollback. Feed builds a fresh screen for every case, ten columns by three
 * rows unless a test passes other sizes. The cases cover wrapping and scrollback, wide and
 * combining characters, the line-drawing set, cursor movement, erasing, colours and attributes,
 * the alternate screen, scroll regions, ignored sequences and resizing.
 */
using VirtualTerminal.Emulation;
using Xunit;

namespace OpenNodeDesk.Tests.VirtualTerminalTests;

public sealed class TerminalScreenTests
{
    private static TerminalScreen Feed(string text, int columns = 10, int rows = 3)
    {
        TerminalScreen screen = new(columns, rows);
        screen.Feed(text);
        return screen;
    }

    [Fact]
    public void PrintsWrapsAndScrollsIntoScrollback()
    {
        // On ten columns, 0123456789ab wraps after its tenth character, which gives five lines
        // with end. Three rows hold the last three, so one and two go into the scrollback.
        TerminalScreen screen = Feed("one\r\ntwo\r\n0123456789ab\r\nend");

        Assert.Equal("0123456789\nab\nend", screen.GetText());
        Assert.Equal(2, screen.ScrollbackCount);
        // ViewOffset counts lines back into the scrollback; 2 shows both saved lines above the
        // first screen row.
        screen.ViewOffset = 2;
        Assert.Equal("one\ntwo\n0123456789", screen.GetText());
    }

    [Fact]
    public void ScrolledBackViewStaysOnItsLinesOnceTheScrollbackIsFull()
    {
        // The test relies on 1005 lines filling the scrollback, so the oldest lines are dropped as
        // new ones arrive.
        TerminalScreen screen = Feed(string.Concat(Enumerable.Range(0, 1005).Select(i => i + "\r\n")));
        screen.ViewOffset = 10;
        string view = screen.GetText();

        // Feeding more lines while scrolled back must leave the same text in view.
        screen.Feed("more\r\nlines\r\n");

        Assert.Equal(view, screen.GetText());
    }

    [Fact]
    public void WideCharacterTakesTwoCellsAndWrapsFromTheLastColumn()
    {
        // 汉 takes two cells and a and b one each, filling four of five columns. 字 needs two cells
        // with one left, so it wraps to row 1, and the cursor ends at (1, 2).
        TerminalScreen screen = Feed("汉ab字", 5, 2);

        Assert.Equal("汉ab\n字", screen.GetText());
        Assert.Equal((1, 2), (screen.CursorRow, screen.CursorColumn));
    }

    [Fact]
    public void BackspacingOverWideCharactersAsReadlineDoes()
    {
        // Readline steps back two cells for each wide character, then redraws the rest of the line.
        string back = new('\b', 8);
        // Trace: "echo " fills columns 0-4 and the four wide characters fill 5-12. Eight
        // backspaces return to 5, where X lands. The redrawn characters then fill 6-13, and eight
        // more backspaces leave the cursor at 6.
        TerminalScreen screen = Feed("echo 汉字汉字" + back + "X汉字汉字" + back, 20, 1);

        Assert.Equal("echo X汉字汉字", screen.GetText());
        Assert.Equal(6, screen.CursorColumn);
    }

    [Fact]
    public void CombiningMarkJoinsThePreviousCell()
    {
        // The accent adds no cell: it joins e in cell 0, so x goes to column 1 and the cursor ends
        // at 2.
        TerminalScreen screen = Feed("e\u0301x");

        Assert.Equal("e\u0301", screen[0, 0].Text);
        Assert.Equal(2, screen.CursorColumn);
    }

    [Fact]
    public void LineDrawingSetMapsBoxCharactersUntilAsciiOrReset()
    {
        // ESC ( 0 selects the line-drawing set, in which l, q and k become corner and line
        // characters. ESC ( B returns to ASCII, so the later x and q print as themselves.
        TerminalScreen screen = Feed("\u001b(0lqqk\u001b(B xq", 10, 1);
        Assert.Equal("┌──┐ xq", screen.GetText());

        // ESC c is a full reset. It drops the line-drawing set chosen just before, so q prints as
        // a letter on a cleared screen.
        screen.Feed("\u001b(0\u001bcq");

        Assert.Equal("q", screen.GetText());
    }

    [Fact]
    public void ControlsAndCursorMovesPlaceText()
    {
        // CUP is 1-based; A/B/C/D move relative; BS steps back; HT goes to the next multiple of 8.
        TerminalScreen screen = Feed("\u001b[2;3Hx\u001b[Ay\u001b[2Bz\u001b[3Dw\bv\r\tt", 12, 3);

        // Trace: x lands at row 1 column 2. Moving up one puts y at column 3, and moving down two
        // puts z at column 4. Moving back three puts w at column 2, which the backspace and v
        // overwrite. The carriage return and tab put t at column 8, leaving the cursor at (2, 9).
        Assert.Equal("   y\n  x\n  v z   t", screen.GetText());
        Assert.Equal((2, 9), (screen.CursorRow, screen.CursorColumn));
    }

    [Theory]
    [InlineData("\u001b[K", "abcde\nfg\nklmno")]
    [InlineData("\u001b[1K", "abcde\n   ij\nklmno")]
    [InlineData("\u001b[2K", "abcde\n\nklmno")]
    [InlineData("\u001b[J", "abcde\nfg")]
    [InlineData("\u001b[1J", "\n   ij\nklmno")]
    [InlineData("\u001b[2J", "")]
    public void ErasesInLineAndDisplay(string erase, string expected)
    {
        // The cursor sits on h in fghij (row 1, column 2). Erasing from the cursor keeps fg,
        // erasing up to the cursor includes h itself, and the display forms extend the same rule
        // to the rows below or above. TrimEnd drops the blank rows left at the bottom.
        TerminalScreen screen = Feed("abcde\r\nfghij\r\nklmno\u001b[2;3H" + erase, 5, 3);

        Assert.Equal(expected, screen.GetText().TrimEnd('\n'));
    }

    [Theory]
    [InlineData("\u001b[31;42m", 0xCD0000, 0x00CD00)]
    [InlineData("\u001b[91;104m", 0xFF0000, 0x5C5CFF)]
    [InlineData("\u001b[38;5;196;48;5;244m", 0xFF0000, 0x808080)]
    [InlineData("\u001b[38;2;1;2;3;48;2;250;251;252m", 0x010203, 0xFAFBFC)]
    [InlineData("\u001b[31;42m\u001b[39;49m", TerminalCell.DefaultColor, TerminalCell.DefaultColor)]
    public void SgrSetsColours(string sgr, int foreground, int background)
    {
        // The cell keeps the colours in force when x was printed. 38;5 picks a palette index,
        // while 38;2 gives red, green and blue directly, so 1;2;3 becomes 0x010203. 39 and 49
        // return the colours to the default.
        TerminalCell cell = Feed(sgr + "x")[0, 0];

        Assert.Equal((foreground, background), (cell.Foreground, cell.Background));
    }

    [Fact]
    public void SgrBoldInverseAndReset()
    {
        // 1 and 7 set bold and inverse for a, and 22 and 27 clear each for b. 0 resets everything,
        // including c's red, so d must equal a blank cell with only its character changed.
        TerminalScreen screen = Feed("\u001b[1;7ma\u001b[22;27mb\u001b[1;31mc\u001b[0md");

        Assert.True(screen[0, 0].Bold && screen[0, 0].Inverse);
        Assert.False(screen[0, 1].Bold || screen[0, 1].Inverse);
        Assert.Equal(TerminalCell.Blank with { Character = new('d') }, screen[0, 3]);
    }

    [Fact]
    public void AlternateScreenRestoresMainScreenAndCursor()
    {
        // main leaves the cursor at column 4, where full is printed on the alternate screen; CUP
        // 2;2 then places screen at row 1, column 1.
        TerminalScreen screen = Feed("main\u001b[?1049hfull\u001b[2;2Hscreen");
        Assert.True(screen.IsAlternateScreen);
        // The alternate screen starts blank, the cursor staying where it was.
        Assert.Equal("    full\n screen", screen.GetText().TrimEnd('\n'));

        // Leaving the alternate screen restores the main text and the cursor saved on entry, (0,
        // 4).
        screen.Feed("\u001b[?1049l");

        Assert.Equal("main", screen.GetText().TrimEnd('\n'));
        Assert.Equal((0, 4), (screen.CursorRow, screen.CursorColumn));
    }

    [Fact]
    public void CursorVisibilityFollowsDectcem()
    {
        // Private mode 25 hides the cursor with l and shows it with h.
        TerminalScreen screen = Feed("\u001b[?25l");
        Assert.False(screen.CursorVisible);

        screen.Feed("\u001b[?25h");
        Assert.True(screen.CursorVisible);
    }

    [Fact]
    public void ScrollRegionScrollsOnlyItsLines()
    {
        // Region rows 2-3 of 4: the line feed at row 3 scrolls "b" away and keeps "top" and "foot".
        TerminalScreen screen = Feed("\u001b[4;1Hfoot\u001b[2;3r\u001b[1;1Htop\u001b[2;1Ha\r\nb\r\nc", 6, 4);

        // Trace: a on row 1 and b on row 2 fill the region, so the next line feed drops a, moves b
        // up and puts c on row 2. A line scrolled out of a region that does not start at the top
        // row stays out of the scrollback.
        Assert.Equal("top\nb\nc\nfoot", screen.GetText());
        Assert.Equal(0, screen.ScrollbackCount);
    }

    [Fact]
    public void UnknownSequencesAndTitlesAreSwallowed()
    {
        // OSC titles ended by BEL or by ESC \, a CSI with a > prefix and a final z, an ASCII
        // charset select and a DCS string all vanish, leaving only the six letters.
        TerminalScreen screen = Feed("a\u001b]0;title\u0007b\u001b]2;t2\u001b\\c\u001b[>5;1zd\u001b(Be\u001bPq#0\u001b\\f", 12, 1);

        Assert.Equal("abcdef", screen.GetText());
    }

    [Fact]
    public void ResizeKeepsWhatFitsAndTheCursorLine()
    {
        TerminalScreen screen = Feed("abcdef\r\nghi\r\njkl", 6, 3);

        // Shrinking to 4 by 2 keeps the cursor's line jkl on the bottom row with ghi above it.
        // abcdef moves into the scrollback whole rather than being cut at four columns.
        screen.Resize(4, 2);

        Assert.Equal("ghi\njkl", screen.GetText());
        Assert.Equal((1, 3), (screen.CursorRow, screen.CursorColumn));
        screen.ViewOffset = 1;
        Assert.StartsWith("abcdef", screen.GetText());
    }

    [Fact]
    public void ResizeOnTheAlternateScreenShiftsTheMainScreenByItsOwnCursor()
    {
        // Five numbered lines and a prompt fill all six rows, leaving the cursor at row 5, column
        // 2 when the alternate screen starts.
        TerminalScreen screen = Feed("1\r\n2\r\n3\r\n4\r\n5\r\n$ \u001b[?1049h", 10, 6);

        screen.Resize(10, 3);
        screen.Feed("\u001b[?1049l");

        Assert.Equal("4\n5\n$", screen.GetText());
        Assert.Equal((2, 2, 3), (screen.CursorRow, screen.CursorColumn, screen.ScrollbackCount));
    }
}
