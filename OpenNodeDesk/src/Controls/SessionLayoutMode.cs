namespace OpenNodeDesk.Controls;

/// <summary>
/// How the session workspace arranges its sessions. The names read rows x columns, so Split1x2
/// puts two sessions side by side and Split2x1 stacks them.
/// </summary>
public enum SessionLayoutMode
{
    Single,
    Split1x2,
    Split2x1,
    Grid2x2,
    Grid2x3,
    Grid3x3
}
