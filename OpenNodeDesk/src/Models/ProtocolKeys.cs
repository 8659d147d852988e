namespace OpenNodeDesk.Models;

/// <summary>
/// The protocol names stored in ServerAsset.Protocol and ConnectionTemplate.Protocol, with the
/// port each protocol uses unless told otherwise.
/// </summary>
public static class ProtocolKeys
{
    public const string Rdp = "rdp";
    public const string Ssh = "ssh";
    public const string Vnc = "vnc";

    public const int RdpDefaultPort = 3389;
    public const int SshDefaultPort = 22;
    public const int VncDefaultPort = 5900;

    /// <summary>RDP session colour depth in bits when a template names none.</summary>
    public const int DefaultColorDepth = 32;
}
