namespace OpenNodeDesk.Services;

/// <summary>
/// A viewer found on this machine: where it is, which family it belongs to, and the name shown
/// to the user.
/// </summary>
public sealed record VncViewerInfo(string ExecutablePath, VncViewerFamily Family, string DisplayName);
