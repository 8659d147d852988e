using System.Text.Json.Serialization;

namespace OpenNodeDesk.Models;

public sealed record ServerAsset
{
    /// <summary>
    /// Each construction without an Id, including deserializing JSON that lacks one, gets a fresh
    /// Guid.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public string Host { get; init; } = "";
    /// <summary>
    /// The default port matches the default rdp protocol; changing Protocol does not adjust it.
    /// </summary>
    public int Port { get; init; } = ProtocolKeys.RdpDefaultPort;
    public string Protocol { get; init; } = ProtocolKeys.Rdp; // rdp | ssh | vnc
    public Guid? TemplateId { get; init; }
    public string Username { get; init; } = "";

    public string Group { get; init; } = "";
    public string Owner { get; init; } = "";
    public DateOnly? ExpiresOn { get; init; }

    // Local extensions
    public bool IsFavorite { get; init; }
    public DateTimeOffset? LastAccessedAt { get; init; }
    public string Notes { get; init; } = "";

    /// <summary>Named note columns; CustomNote1-4 are views over this map.</summary>
    public Dictionary<string, string> CustomNotes { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    // RDP-specific settings (override global defaults) - used when Protocol is rdp
    public bool? RedirectDrives { get; init; }
    public bool? RedirectAudio { get; init; }
    public bool? RedirectClipboard { get; init; }
    public int? RdpWidth { get; init; }
    public int? RdpHeight { get; init; }
    public int? RdpColorDepth { get; init; }

    // SSH-specific settings - used when Protocol is ssh
    public string SshKeyPath { get; init; } = "";
    public int? SshWindowWidth { get; init; }
    public int? SshWindowHeight { get; init; }

    // TCP probe state, sync linkage and an opaque extension map
    public DateTimeOffset? LastProbeAt { get; init; }
    public bool? LastProbeReachable { get; init; }
    public string? RemoteAssetId { get; init; }
    public DateTimeOffset? LastSyncedAt { get; init; }
    public Guid? JumpAssetId { get; init; }
    public Dictionary<string, string> SyncExtensions { get; init; } = new();

    /// <summary>DPAPI-encrypted password persisted in the local store.</summary>
    public string? EncryptedPassword { get; init; }

    /// <summary>
    /// Plaintext password for the current in-memory session. JsonIgnore keeps it off disk
    /// — EncryptedPassword is the persisted form.
    /// </summary>
    [JsonIgnore]
    public string? Password { get; set; }

    /// <summary>
    /// Private key for the current session only; never persisted
    /// (JsonIgnore), mirroring Password's in-memory-only contract.
    /// </summary>
    [JsonIgnore]
    public string? PrivateKey { get; set; }

    /// <summary>
    /// Backward-compatible views over the named note columns.
    /// </summary>
    [JsonIgnore]
    public string CustomNote1
    {
        // A missing key reads as an empty string, never null, matching the other string defaults.
        get => CustomNotes.TryGetValue("CustomNote1", out var note) ? note : "";
        // Writes into the map CustomNotes holds at this moment; if an initializer assigns
        // CustomNotes after this property, the new map replaces it and this value is lost.
        init => CustomNotes["CustomNote1"] = value;
    }

    /// <summary>
    /// Kept out of JSON because the value already persists inside CustomNotes; serializing the view
    /// as well would write it twice.
    /// </summary>
    [JsonIgnore]
    public string CustomNote2
    {
        get => CustomNotes.TryGetValue("CustomNote2", out var note) ? note : "";
        init => CustomNotes["CustomNote2"] = value;
    }

    [JsonIgnore]
    public string CustomNote3
    {
        get => CustomNotes.TryGetValue("CustomNote3", out var note) ? note : "";
        init => CustomNotes["CustomNote3"] = value;
    }

    [JsonIgnore]
    public string CustomNote4
    {
        get => CustomNotes.TryGetValue("CustomNote4", out var note) ? note : "";
        init => CustomNotes["CustomNote4"] = value;
    }
}
