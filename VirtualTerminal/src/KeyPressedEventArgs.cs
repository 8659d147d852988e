namespace VirtualTerminal;

/// <summary>
/// Handler signature for key press events, sender first as in standard .NET events.
/// </summary>
public delegate void KeyPressedEventHandler(object sender, KeyPressedEventArgs e);

/// <summary>
/// Raised before a key is sent to the session; setting Handled keeps it from being sent.
/// </summary>
public sealed class KeyPressedEventArgs : EventArgs
{
    public KeyPressedEventArgs(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers)
    {
        Key = key;
        Modifiers = modifiers;
    }

    public System.Windows.Input.Key Key { get; }

    public System.Windows.Input.ModifierKeys Modifiers { get; }

    public bool Handled { get; set; }
}
