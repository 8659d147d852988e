using System.Text;

namespace VirtualTerminal.Emulation;

/// <summary>
/// One character cell. Colours are 0xRRGGBB values, or <see cref="DefaultColor"/> for the
/// control's own foreground or background.
/// </summary>
internal readonly record struct TerminalCell(Rune Character, int Foreground, int Background, bool Bold, bool Inverse)
{
    public const int DefaultColor = -1;

    public static readonly TerminalCell Blank = new(new Rune(' '), DefaultColor, DefaultColor, false, false);

    /// <summary>Combining marks drawn with the character, in the order they arrived.</summary>
    public string? Marks { get; init; }

    /// <summary>The second cell of a wide character, which holds no character of its own.</summary>
    public bool IsContinuation => Character.Value == 0;

    /// <summary>What the cell shows: the character with its marks, or nothing for a continuation.</summary>
    public string Text => IsContinuation ? "" : Character.ToString() + Marks;
}
