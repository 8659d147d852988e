namespace OpenNodeDesk;

/// <summary>
/// Reachability state of one row of the asset list. NotProbed comes first, so a row that has
/// never been probed needs no explicit state.
/// </summary>
public enum AssetStatusKind
{
    NotProbed,
    Online,
    Offline,
    Probing,
    /// <summary>Reachable, with the connect time shown in place of a word.</summary>
    Latency
}
