using System.Text.Json;
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;
using Xunit;

namespace OpenNodeDesk.Tests.Program;

/// <summary>AssetCsvService is what MainWindow's import and export buttons call.</summary>
public sealed class AssetCsvServiceTests
{
    /// <summary>
    /// Fails the test on any row error, so every test using this helper also proves its whole input
    /// imported cleanly.
    /// </summary>
    private static List<ServerAsset> Import(string csv)
    {
        var result = AssetCsvService.ImportCsv(csv);
        Assert.Empty(result.Errors);
        return result.Assets;
    }

    [Fact]
    public void ImportsChineseExportHeaders_WhateverTheirOrder()
    {
        // Columns are matched by header name rather than position, so this shuffled order must
        // still fill every field.
        var a = Assert.Single(Import(
            "负责人,服务器IP和端口,服务器名称,分组,账号,密码,到期时间,其他备注1,其他备注4,协议\n" +
            "alice,10.0.0.1:2222,web,prod,root,pw,2030-01-31,n1,n4,SSH\n"));

        Assert.Equal(("alice", "10.0.0.1", 2222, "web", "prod"), (a.Owner, a.Host, a.Port, a.Name, a.Group));
        // The protocol is lowercased, and note 2, which has no column here, comes back as ""
        // rather than null.
        Assert.Equal(("root", "pw", "n1", "", "n4", "ssh"), (a.Username, a.Password, a.CustomNote1, a.CustomNote2, a.CustomNote4, a.Protocol));
        Assert.Equal(new DateOnly(2030, 1, 31), a.ExpiresOn);
    }

    [Fact]
    public void ImportsEnglishHeaders_MatchingPartOfAHeaderName()
    {
        // "dbhost" holds no '.' or ':', so only the "Server IP" header can find the address.
        var a = Assert.Single(Import(
            "Group,Name,Server IP,Username,Password,Expires,Owner,Note1,Protocol\n" +
            "prod,web,dbhost,admin,secret,,bob,first,vnc\n"));

        // With no port in the address and no port column, the port falls back to 3389; an empty
        // expiry gives null.
        Assert.Equal(("prod", "web", "dbhost", 3389), (a.Group, a.Name, a.Host, a.Port));
        Assert.Equal(("admin", "secret", "bob", "first", "vnc"), (a.Username, a.Password, a.Owner, a.CustomNote1, a.Protocol));
        Assert.Null(a.ExpiresOn);
    }

    [Fact]
    public void WithoutNameColumn_TakesFieldsByPosition()
    {
        // No header names a known field, so the first line is skipped and each row is read by
        // position: group, name, address, user, password, expiry, owner, then notes 1 to 3.
        var a = Assert.Single(Import(
            "c1,c2,c3,c4,c5,c6,c7,c8,c9,c10\n" +
            "prod,web01,10.0.0.9:3390,admin,pw,2030-01-31,alice,n1,n2,n3\n"));

        Assert.Equal(("prod", "web01", "10.0.0.9", 3390, "admin", "pw"), (a.Group, a.Name, a.Host, a.Port, a.Username, a.Password));
        Assert.Equal(("alice", "n1", "n2", "n3"), (a.Owner, a.CustomNote1, a.CustomNote2, a.CustomNote3));
        Assert.Equal(new DateOnly(2030, 1, 31), a.ExpiresOn);
    }

    [Fact]
    public void HeaderedFileWithoutNameColumn_TakesNoFieldByPosition()
    {
        // An export with the group and name columns left out.
        var a = Assert.Single(Import("服务器IP和端口,账号,密码\n10.0.0.1:22,root,pw\n"));

        // Once one header is recognised, no field is taken by position; the name falls back to the
        // host, and the group to "".
        Assert.Equal(("", "10.0.0.1", "10.0.0.1", 22, "root", "pw"), (a.Group, a.Name, a.Host, a.Port, a.Username, a.Password));
    }

    [Fact]
    public void HostPort_PortColumnWins_AndInvalidPortsFallBackTo3389()
    {
        var assets = Import(
            "Name,Host,Port\n" +
            "a,h1:2222,22\n" +      // a valid port column beats the address's port
            "b,h2:2222,99999\n" +   // an invalid port column is ignored
            "c,h3:0,\n" +
            "d,h4:abc,\n" +
            "e,h5,\n");

        // A port column is used only when it holds 1 to 65535; otherwise the address's port is
        // used, and a port of 0, text or nothing gives 3389.
        Assert.Equal(
            new[] { ("h1", 22), ("h2", 2222), ("h3", 3389), ("h4", 3389), ("h5", 3389) },
            assets.Select(a => (a.Host, a.Port)));
    }

    [Fact]
    public void Expiry_ReadsADateOrAnExcelDayNumber()
    {
        // A plain number is read as an Excel day number: 47514 is 2030-01-31. An unreadable date
        // gives null, not an error.
        var assets = Import("Name,Host,Expires\na,h,2030-01-31\nb,h,47514\nc,h,soon\n");

        Assert.Equal(new DateOnly?[] { new(2030, 1, 31), new(2030, 1, 31), null }, assets.Select(a => a.ExpiresOn));
    }

    [Fact]
    public void RowWithoutAddress_IsReportedWithItsLineNumber()
    {
        var result = AssetCsvService.ImportCsv("Name,Host\na,h\n\n,,,\nnohost,\n");

        Assert.Equal("a", Assert.Single(result.Assets).Name);
        var error = Assert.Single(result.Errors);
        Assert.Equal((5, "nohost,"), (error.LineNumber, error.LineContent));
        Assert.Equal(LocalizationManager.Instance["Csv_ErrorIpPort"], error.Message);
    }

    [Fact]
    public void Export_QuotesEveryValue_AndPrefixesFormulas()
    {
        // Every value is quoted, with inner quotes doubled. Values starting with =, - or @ get a
        // leading apostrophe so spreadsheets show them as text. The default columns leave the
        // password out and write the address as host:port.
        var csv = AssetCsvService.ExportCsv([new ServerAsset
        {
            Group = "a\"b,c", Name = "=1+2", Host = "h", Port = 22, Username = "-u", Protocol = "ssh", Owner = "@x"
        }]);

        Assert.Equal(
            "分组,服务器名称,服务器IP和端口,账号,到期时间,负责人,其他备注1,其他备注2,其他备注3,其他备注4,协议,端口" + Environment.NewLine +
            "\"a\"\"b,c\",\"'=1+2\",\"h:22\",\"'-u\",\"\",\"'@x\",\"\",\"\",\"\",\"\",\"ssh\",\"22\"" + Environment.NewLine,
            csv);
    }

    [Fact]
    public void Export_WritesOnlySelectedFields_InFixedOrder()
    {
        var none = new ExportFieldSelection
        {
            Group = false, IpPort = false, Username = false, Expires = false, Owner = false,
            Note1 = false, Note2 = false, Note3 = false, Note4 = false, Protocol = false, Port = false
        };
        var asset = new ServerAsset { Name = "n", Host = "h", Password = "pw", SshKeyPath = "k" };

        // The name is written even when every flag is off, and columns keep their fixed order
        // whatever the selection.
        var csv = AssetCsvService.ExportCsv([asset], none with { SshKeyPath = true, Password = true });

        Assert.Equal("服务器名称,密码,密钥路径" + Environment.NewLine + "\"n\",\"pw\",\"k\"" + Environment.NewLine, csv);
    }

    [Fact]
    public void DefaultExport_ImportsBackToTheSameAssets()
    {
        List<ServerAsset> assets =
        [
            new ServerAsset
            {
                Group = "prod", Name = "web, east", Host = "10.0.0.1", Port = 2222, Protocol = "ssh", Username = "root",
                ExpiresOn = new DateOnly(2030, 1, 31), Owner = "alice",
                CustomNote1 = "n1", CustomNote2 = "say \"hi\"", CustomNote3 = "=1+2", CustomNote4 = "-n4"
            },
            new ServerAsset { Name = "bare", Host = "host2", CustomNote1 = "", CustomNote2 = "", CustomNote3 = "", CustomNote4 = "" }
        ];

        // The export must undo itself: apostrophe prefixes are stripped, quoted commas and quotes
        // survive, and empty notes return as "", which is why the second asset sets them.
        var back = Import(AssetCsvService.ExportCsv(assets));

        // Imports get fresh Ids, so the originals' Ids are put back before comparing.
        Assert.Equal(
            assets.Select(a => JsonSerializer.Serialize(a)),
            back.Zip(assets, (b, a) => JsonSerializer.Serialize(b with { Id = a.Id })));
    }
}
