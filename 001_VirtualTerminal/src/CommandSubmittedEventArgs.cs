namespace VirtualTerminal;

/// <summary>
/// Handler signature for command submission events, sender first as in standard .NET events.
/// </summary>
public delegate void CommandSubmittedEventHandler(object sender, CommandSubmittedEventArgs e);
