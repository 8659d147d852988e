using System.Text.Json.Serialization;

namespace OpenNodeDesk.Models;

/// <summary>
/// Reusable connection preset used when creating sessions from desktop/templates.
/// Sensitive credentials are intentionally not persisted.
/// </summary>
public sealed record ConnectionTemplate
{
    /// <summary>
    /// Each new instance gets a fresh Id. A deserialized template keeps the stored Id when the JSON
    /// contains one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    /// <summary>
    /// The defaults pair RDP with port 3389. A template set to "ssh" needs its own Port, since this
    /// default stays 3389.
    /// </summary>
    public string Protocol { get; init; } = ProtocolKeys.Rdp; // "rdp" or "ssh"
    public int Port { get; init; } = ProtocolKeys.RdpDefaultPort;
    public string Username { get; init; } = "";

    /// <summary>Not persisted to disk; kept only for the current app session.</summary>
    [JsonIgnore]
    public string? Password { get; set; }

    /// <summary>Not persisted to disk; kept only for the current app session.</summary>
    [JsonIgnore]
    public string? PrivateKey { get; set; }

    // RDP Settings
    public int RdpWidth { get; init; } = 1600;
    public int RdpHeight { get; init; } = 900;
    public int RdpColorDepth { get; init; } = ProtocolKeys.DefaultColorDepth;
    public string RdpGateway { get; init; } = "";
    public bool RedirectDrives { get; init; } = true;
    public bool RedirectAudio { get; init; } = true;
    public bool RedirectClipboard { get; init; } = true;

    // SSH Settings
    public string SshKeyPath { get; init; } = "";
    public int SshWindowWidth { get; init; } = 1000;
    public int SshWindowHeight { get; init; } = 640;

    // Template Metadata
    public bool IsDefault { get; init; } = false;
    public string? RemoteTemplateId { get; init; }
    public DateTimeOffset? LastSyncedAt { get; init; }
    public Dictionary<string, string> SyncExtensions { get; init; } = new();

    public string GetDisplaySummary()
    {
        // The summary always shows the RDP gateway and geometry, whatever the Protocol, so an SSH
        // template still lists its RDP values.
        var endpoint = string.IsNullOrWhiteSpace(RdpGateway) ? "无网关" : $"网关: {RdpGateway}";
        var geometry = $"{RdpWidth}x{RdpHeight} {RdpColorDepth}位";
        return $"{Name} [{endpoint} | {geometry}]";
    }
}
