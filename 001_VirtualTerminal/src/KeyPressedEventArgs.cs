namespace VirtualTerminal;

/// <summary>
/// Handler signature for key press events, sender first as in standard .NET events.
/// </summary>
public delegate void KeyPressedEventHandler(object sender, KeyPressedEventArgs e);
