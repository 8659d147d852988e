using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using OpenNodeDesk.Models;

namespace OpenNodeDesk.Services;

/// <summary>
/// The shape written to assets.json. Property initializers supply the defaults whenever a key is
/// absent from the file.
/// </summary>
public sealed record AssetStoreData
{
    public int Version { get; init; } = 1;
    public List<ServerAsset> Assets { get; init; } = new();
    public List<ConnectionTemplate> Templates { get; init; } = new();
    public int ExpiryLeadDays { get; init; } = 30;
    public bool RememberPassword { get; init; }
    public string AssetApiUrl { get; init; } = "";
    public string Language { get; init; } = "zh-Hans";
    public bool IsLeftNavCollapsed { get; init; }
    public string VncViewerPath { get; init; } = "";
    public string VncArgumentTemplate { get; init; } = "";
    // 资产清单列显示持久化 / Persisted asset-list column visibility & order.
    public List<string> AssetListHiddenColumns { get; init; } = new();   // CommandTag values that are hidden
    public List<string> AssetListColumnOrder { get; init; } = new();     // user-defined order; empty = panel default
    // 资产清单字号 / Asset-list font size.
    public double AssetListFontSize { get; init; } = 14;
    // 资产清单列宽持久化 / Persisted per-column widths, keyed by CommandTag.
    public Dictionary<string, double> AssetListColumnWidths { get; init; } = new();
    // 独立 SSH 窗口开关 / Open SSH terminal in a standalone window instead of a tabbed window.
    public bool SshStandaloneWindow { get; init; }
    // 终端字号与配色 / Terminal font size & color scheme (0-2).
    public double SshTerminalFontSize { get; init; } = 13;
    public int SshTerminalScheme { get; init; } = 0;
    // 启动保护：开关与空闲锁定时长（分钟）/ Startup-protection toggle & idle lock timeout (minutes).
    public bool ProtectionEnabled { get; init; }
    public int ProtectionIdleMinutes { get; init; } = 10;
    // 口令与恢复口令以 salt + hash 存储 / Passcode & recovery stored as salt + hash.
    public string ProtectionSalt { get; init; } = "";
    public string ProtectionHash { get; init; } = "";
    public string ProtectionRecoverySalt { get; init; } = "";
    public string ProtectionRecoveryHash { get; init; } = "";
    public bool ProtectionAllowDataWipe { get; init; } = true;
}

/// <summary>
/// Owns one JSON file. Load never throws, while Save lets file-system errors reach the caller.
/// </summary>
public sealed class AssetStore
{
    private readonly string _filePath;
    // Set when a file that exists could not be read or parsed, until the next Save keeps it.
    private bool _loadFailed;

    // 默认存放于 %LOCALAPPDATA%\FastRdp\RemoteOps / Stored by default under %LOCALAPPDATA%\FastRdp\RemoteOps.
    public AssetStore(string? filePath = null)
    {
        // An explicit path replaces the default location entirely, and no folder is derived from
        // it.
        if (filePath is not null)
        {
            _filePath = filePath;
            return;
        }
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _filePath = Path.Combine(baseDir, "FastRdp", "RemoteOps", "assets.json");
    }

    public string FilePath => _filePath;

    /// <summary>
    /// Any failure while reading or parsing lands in the catch and returns a fresh default data
    /// set, so callers never see an exception. The next Save then keeps that file as a backup.
    /// </summary>
    public AssetStoreData Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return new AssetStoreData();
            }

            var json = File.ReadAllText(_filePath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new AssetStoreData();
            }

            var loaded = JsonSerializer.Deserialize<AssetStoreData>(json, JsonOptions);
            if (loaded is null)
            {
                return new AssetStoreData();
            }

            var assets = new List<ServerAsset>();
            var seenAssets = new HashSet<Guid>();
            // If the file holds "Assets": null, this loop throws and the whole load falls back to
            // defaults.
            foreach (var asset in loaded.Assets)
            {
                // Invalid or duplicate entries are dropped silently. For a repeated Id, the first
                // one in file order wins. Valid ports are 1 to 65535.
                if (asset is null ||
                    asset.Id == Guid.Empty ||
                    seenAssets.Contains(asset.Id) ||
                    string.IsNullOrWhiteSpace(asset.Name) ||
                    string.IsNullOrWhiteSpace(asset.Host) ||
                    asset.Port <= 0 ||
                    asset.Port > 65535)
                {
                    continue;
                }

                seenAssets.Add(asset.Id);
                assets.Add(asset);
            }

            var templates = new List<ConnectionTemplate>();
            var seenTemplates = new HashSet<Guid>();
            foreach (var template in loaded.Templates)
            {
                // Unlike assets, templates need no Host.
                if (template is null ||
                    template.Id == Guid.Empty ||
                    seenTemplates.Contains(template.Id) ||
                    string.IsNullOrWhiteSpace(template.Name) ||
                    template.Port <= 0 ||
                    template.Port > 65535)
                {
                    continue;
                }

                seenTemplates.Add(template.Id);
                templates.Add(template);
            }

            // Must list every CommandTag the asset list uses. A key missing here is stripped from
            // the hidden, order and width settings on every load.
            var validAssetColumns = new HashSet<string>(StringComparer.Ordinal)
            {
                "Favorite", "Select", "Group", "Owner", "Name", "IpPort", "Username", "Status",
                "ExpiresOn", "Note1", "Note2", "Note3", "Note4", "Template", "Protocol", "Action"
            };

            // Out-of-range values revert to their defaults instead of being clamped, e.g. a list
            // font size of 30 becomes 14, not 24. Protection stays off unless both salt and hash
            // are present, and idle minutes must be one of 1, 5, 10, 15, 30 or 60.
            return new AssetStoreData
            {
                Version = loaded.Version > 0 ? loaded.Version : 1,
                Assets = assets,
                Templates = templates,
                ExpiryLeadDays = loaded.ExpiryLeadDays > 0 ? loaded.ExpiryLeadDays : 30,
                RememberPassword = loaded.RememberPassword,
                AssetApiUrl = loaded.AssetApiUrl ?? "",
                Language = loaded.Language ?? "",
                IsLeftNavCollapsed = loaded.IsLeftNavCollapsed,
                VncViewerPath = loaded.VncViewerPath ?? "",
                VncArgumentTemplate = loaded.VncArgumentTemplate ?? "",
                AssetListHiddenColumns = SanitizeKeyList(loaded.AssetListHiddenColumns, validAssetColumns),
                AssetListColumnOrder = SanitizeKeyList(loaded.AssetListColumnOrder, validAssetColumns),
                AssetListColumnWidths = SanitizeWidthMap(loaded.AssetListColumnWidths, validAssetColumns),
                AssetListFontSize = (loaded.AssetListFontSize >= 9 && loaded.AssetListFontSize <= 24) ? loaded.AssetListFontSize : 14,
                SshStandaloneWindow = loaded.SshStandaloneWindow,
                SshTerminalFontSize = (loaded.SshTerminalFontSize >= 9 && loaded.SshTerminalFontSize <= 28) ? loaded.SshTerminalFontSize : 13,
                SshTerminalScheme = (loaded.SshTerminalScheme >= 0 && loaded.SshTerminalScheme <= 2) ? loaded.SshTerminalScheme : 0,
                ProtectionEnabled = loaded.ProtectionEnabled
                    && !string.IsNullOrWhiteSpace(loaded.ProtectionSalt)
                    && !string.IsNullOrWhiteSpace(loaded.ProtectionHash),
                ProtectionIdleMinutes = loaded.ProtectionIdleMinutes is 1 or 5 or 10 or 15 or 30 or 60
                    ? loaded.ProtectionIdleMinutes : 10,
                ProtectionSalt = loaded.ProtectionSalt ?? "",
                ProtectionHash = loaded.ProtectionHash ?? "",
                ProtectionRecoverySalt = loaded.ProtectionRecoverySalt ?? "",
                ProtectionRecoveryHash = loaded.ProtectionRecoveryHash ?? "",
                ProtectionAllowDataWipe = loaded.ProtectionAllowDataWipe
            };
        }
        catch
        {
            _loadFailed = true;
            return new AssetStoreData();
        }
    }

    // 原子写入：先写临时文件再 Replace/Move 覆盖 / Atomic write: temp file then Replace/Move over target.
    public void Save(AssetStoreData data)
    {
        // Creates the folder first so the very first save on a new machine can write the temp
        // file.
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var json = JsonSerializer.Serialize(data, JsonOptions);
        // A fresh name on each call keeps leftover or parallel temp files from colliding.
        var tempPath = _filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tempPath, json);
        // File.Replace needs an existing destination and File.Move fails when one exists, hence
        // the two paths. After a failed load the old file stays beside the new one, e.g.
        // assets.json.20261213210000.bak, so defaults saved over it cannot destroy it.
        if (File.Exists(_filePath))
        {
            File.Replace(tempPath, _filePath, _loadFailed ? $"{_filePath}.{DateTime.Now:yyyyMMddHHmmss}.bak" : null);
            _loadFailed = false;
            return;
        }

        File.Move(tempPath, _filePath);
    }

    /// <summary>
    /// Case-insensitive names let hand-edited keys bind whatever their casing. Null properties are
    /// left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    // 列 key 只允许白名单内的 ASCII 标识（防手改 JSON 注入 / Only whitelist ASCII identifiers, guards hand-edited JSON).
    internal static List<string> SanitizeKeyList(IEnumerable<string>? keys, HashSet<string> whitelist)
    {
        // Keeps the first occurrence of each whitelisted key, in its original order. Null input
        // gives an empty list.
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (keys is null) return result;
        foreach (var k in keys)
        {
            if (string.IsNullOrEmpty(k) || !whitelist.Contains(k) || !seen.Add(k)) continue;
            result.Add(k);
        }
        return result;
    }

    internal static Dictionary<string, double> SanitizeWidthMap(Dictionary<string, double>? widths, HashSet<string> whitelist)
    {
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        if (widths is null) return result;
        foreach (var (k, v) in widths)
        {
            if (string.IsNullOrEmpty(k) || !whitelist.Contains(k)) continue;
            // Widths outside 20–2000 or not finite are dropped. Kept values are rounded to whole
            // numbers with default rounding, e.g. 123.6 becomes 124 and 122.5 becomes 122.
            if (double.IsNaN(v) || double.IsInfinity(v) || v < 20 || v > 2000) continue;
            result[k] = Math.Round(v);
        }
        return result;
    }
}
