namespace OpenNodeDesk.Services;

/// <summary>
/// The VNC viewers whose command lines VncLauncher knows. Unknown comes first, so a viewer that
/// cannot be identified gets the plain host::port arguments.
/// </summary>
public enum VncViewerFamily
{
    Unknown,
    TightVnc,
    UltraVnc,
    RealVnc,
    TigerVnc
}
