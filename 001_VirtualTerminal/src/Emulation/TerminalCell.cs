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
}
