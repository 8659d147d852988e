namespace VirtualTerminal;

/// <summary>
/// Handler signature for command submission events, sender first as in standard .NET events.
/// </summary>
public delegate void CommandSubmittedEventHandler(object sender, CommandSubmittedEventArgs e);

/// <summary>
/// Carries the text typed since the previous Enter when Enter is pressed.
/// </summary>
public sealed class CommandSubmittedEventArgs : EventArgs
{
    public CommandSubmittedEventArgs(string command)
    {
        Command = command;
    }

    public string Command { get; }
}
