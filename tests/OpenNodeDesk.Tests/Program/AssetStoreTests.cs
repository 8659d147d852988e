using System.Text.Json;
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;
using Xunit;

namespace OpenNodeDesk.Tests.Program;

public sealed class AssetStoreTests : IDisposable
{
    /// <summary>
    /// A new folder per test instance; xUnit builds one instance per test, and Dispose deletes the
    /// folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ond-store-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// "sub" is never created beforehand, so Save has to create the missing directory itself.
    /// </summary>
    private string FilePath => Path.Combine(_dir, "sub", "assets.json");

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    // The records hold lists and maps, so equality is checked on their JSON form.
    private static string Json(AssetStoreData data) => JsonSerializer.Serialize(data);

    private AssetStoreData LoadJson(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, json);
        return new AssetStore(FilePath).Load();
    }

    [Fact]
    public void SavedDataLoadsBackTheSame_AndASecondSaveReplacesTheFile()
    {
        var store = new AssetStore(FilePath);
        var first = new AssetStoreData { Assets = [new ServerAsset { Name = "old", Host = "h0" }] };
        var second = new AssetStoreData
        {
            Assets =
            [
                new ServerAsset
                {
                    Name = "web", Host = "10.0.0.1", Port = 22, Protocol = "ssh", Group = "prod",
                    ExpiresOn = new DateOnly(2030, 1, 31), CustomNote1 = "n1", IsFavorite = true
                }
            ],
            Templates = [new ConnectionTemplate { Name = "tpl", Port = 2222 }],
            ExpiryLeadDays = 7, Language = "en", AssetListFontSize = 16, SshTerminalScheme = 2,
            ProtectionEnabled = true, ProtectionSalt = "c2FsdA==", ProtectionHash = "aGFzaA==", ProtectionIdleMinutes = 5,
            AssetListHiddenColumns = ["Note4"], AssetListColumnOrder = ["Name", "Group"],
            AssetListColumnWidths = new() { ["Name"] = 120 }
        };

        store.Save(first);
        store.Save(second);

        Assert.Equal(Json(second), Json(store.Load()));
        // The second save leaves no temporary or backup file beside the data file.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(FilePath)!));
    }

    [Fact]
    public void Load_DropsInvalidAndDuplicateAssetsAndTemplates_FirstIdWins()
    {
        var id = Guid.NewGuid();
        var tid = Guid.NewGuid();
        // Assets with a repeated Id (the first is kept), an empty Id, a blank name, an empty host
        // or a port outside 1 to 65535 are dropped, as are null entries. Templates follow the same
        // rules.
        var data = LoadJson($$"""
        {
          "Assets": [
            { "Id": "{{id}}", "Name": "first", "Host": "h" },
            { "Id": "{{id}}", "Name": "second", "Host": "h" },
            { "Id": "{{Guid.Empty}}", "Name": "empty-id", "Host": "h" },
            { "Name": " ", "Host": "h" },
            { "Name": "no-host", "Host": "" },
            { "Name": "port0", "Host": "h", "Port": 0 },
            { "Name": "port-high", "Host": "h", "Port": 65536 },
            null
          ],
          "Templates": [
            { "Id": "{{tid}}", "Name": "t1" },
            { "Id": "{{tid}}", "Name": "t2" },
            { "Name": "", "Port": 22 },
            { "Name": "bad-port", "Port": 70000 }
          ]
        }
        """);

        Assert.Equal("first", Assert.Single(data.Assets).Name);
        Assert.Equal("t1", Assert.Single(data.Templates).Name);
    }

    [Fact]
    public void Load_RevertsOutOfRangeSettings_AndStripsUnknownColumnKeys()
    {
        var data = LoadJson("""
        {
          "Version": 0, "ExpiryLeadDays": 0, "AssetListFontSize": 30, "SshTerminalFontSize": 8,
          "SshTerminalScheme": 3, "ProtectionIdleMinutes": 7,
          "ProtectionEnabled": true, "ProtectionSalt": "c2FsdA==",
          "AssetListHiddenColumns": ["Name", "Bogus", "Name", "Owner"],
          "AssetListColumnOrder": ["name", "Group"],
          "AssetListColumnWidths": { "Name": 123.6, "Bogus": 100, "Group": 10 }
        }
        """);

        // Version 0 becomes 1, and lead days 0 become 30. Font sizes 30 and 8 revert to 14 and 13,
        // scheme 3 reverts to 0, and 7 idle minutes revert to 10.
        Assert.Equal((1, 30, 14d, 13d, 0, 10), (data.Version, data.ExpiryLeadDays, data.AssetListFontSize,
            data.SshTerminalFontSize, data.SshTerminalScheme, data.ProtectionIdleMinutes));
        // A salt without a hash cannot verify anything, so protection reads as off.
        Assert.False(data.ProtectionEnabled);
        // Unknown and repeated keys are removed, and the first order is kept.
        Assert.Equal(new[] { "Name", "Owner" }, data.AssetListHiddenColumns);
        // Key matching is case-sensitive, so "name" is dropped.
        Assert.Equal(new[] { "Group" }, data.AssetListColumnOrder);
        // 123.6 is rounded to 124; the unknown key and Group's 10 are dropped.
        Assert.Equal(new Dictionary<string, double> { ["Name"] = 124 }, data.AssetListColumnWidths);
    }

    [Fact]
    public void Load_KeepsTheTinyListFontSize()
    {
        var store = new AssetStore(FilePath);
        // 9 is kept even though 30 is reverted.
        store.Save(new AssetStoreData { AssetListFontSize = 9 });

        Assert.Equal(9, store.Load().AssetListFontSize);
    }

    [Fact]
    public void SaveAfterAnUnreadableLoad_KeepsThatFileAsABackup()
    {
        // A port of "x" makes the whole file unreadable, so it loads as empty data.
        const string json = "{ \"Assets\": [ { \"Name\": \"web\", \"Host\": \"h\", \"Port\": \"x\" } ] }";
        var data = LoadJson(json);
        var store = new AssetStore(FilePath);
        Assert.Empty(store.Load().Assets);

        store.Save(data with { Language = "en" });
        store.Save(data);

        // The first save after such a load moves the unreadable file aside unchanged. The second
        // save makes no further backup.
        var backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(FilePath)!, "assets.json.*.bak"));
        Assert.Equal(json, File.ReadAllText(backup));
    }

    [Fact]
    public void MissingEmptyOrCorruptFile_LoadsAsDefaults()
    {
        var defaults = Json(new AssetStoreData());

        Assert.Equal(defaults, Json(new AssetStore(FilePath).Load()));
        Assert.Equal(defaults, Json(LoadJson("  ")));
        Assert.Equal(defaults, Json(LoadJson("{ \"Assets\": [ {")));
        // A null asset list resets the whole file, including its Language, not only the list.
        Assert.Equal(defaults, Json(LoadJson("{ \"Language\": \"en\", \"Assets\": null }")));
    }
}
