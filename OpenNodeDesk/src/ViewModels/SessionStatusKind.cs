namespace OpenNodeDesk.ViewModels;

/// <summary>
/// State of one open session. Connecting comes first, the state a new session starts in.
/// </summary>
public enum SessionStatusKind
{
    Connecting,
    Connected,
    Disconnected,
    Failed
}
