namespace VirtualTerminal.Interfaces;

/// <summary>
/// What a TerminalControl needs from the thing behind it: output to show, a place for input, the
/// terminal size, and word that it has ended.
/// </summary>
public interface ITerminalSession
{
    /// <summary>Names the terminal, for example in its automation name.</summary>
    string Title { get; }

    /// <summary>Text produced by the session, raised on whatever thread reads it.</summary>
    event Action<string>? OutputReceived;

    /// <summary>Raised once when the session ends.</summary>
    event EventHandler? Disconnected;

    void Write(string input);

    void Resize(int columns, int rows);
}
