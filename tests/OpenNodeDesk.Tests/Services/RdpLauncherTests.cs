/*
 * Tests the .rdp file text that RdpLauncher.BuildRdpFileContent makes from an asset, a connection
 * template and an optional password. The text is split into lines and checked for exact setting
 * lines. One test sets every value; the other leaves values unset or blank to pin the defaults and
 * the settings that are left out.
 */
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;
using Xunit;

namespace OpenNodeDesk.Tests.Services;

public sealed class RdpLauncherTests
{
    [Fact]
    public void FileHoldsAddressUserSizeDepthRedirectionsAndGateway()
    {
        var asset = new ServerAsset
        {
            Host = "10.0.0.5", Port = 3390, Username = "alice",
            RdpWidth = 1280, RdpHeight = 720, RdpColorDepth = 16,
            RedirectDrives = true, RedirectClipboard = false, RedirectAudio = false
        };

        // No password is passed, so only the address, display, redirection and gateway settings
        // are checked.
        var lines = Lines(RdpLauncher.BuildRdpFileContent(asset, new ConnectionTemplate { RdpGateway = "gw.example" }, null));

        // Host and port are joined into the single full address setting.
        Assert.Contains("full address:s:10.0.0.5:3390", lines);
        Assert.Contains("username:s:alice", lines);
        Assert.Contains("screen mode id:i:1", lines);
        Assert.Contains("desktopwidth:i:1280", lines);
        Assert.Contains("desktopheight:i:720", lines);
        Assert.Contains("session bpp:i:16", lines);
        Assert.Contains("drivestoredirect:s:*", lines);
        Assert.Contains("redirectclipboard:i:0", lines);
        // With audio redirection off the expected mode is 2; with it left at its default (next
        // test) the mode is 0.
        Assert.Contains("audiomode:i:2", lines);
        Assert.Contains("gatewayhostname:s:gw.example", lines);
    }

    [Fact]
    public void UnsetValuesAreLeftOutOrTakeDefaults()
    {
        var asset = new ServerAsset { Host = "srv", Username = " " };

        // The whitespace-only username and gateway must count as unset, just like missing values.
        var content = RdpLauncher.BuildRdpFileContent(asset, new ConnectionTemplate { RdpGateway = " " }, "pw");
        var lines = Lines(content);

        // An asset with no port set gets 3389 in the address.
        Assert.Contains("full address:s:srv:3389", lines);
        Assert.Contains("session bpp:i:32", lines);
        Assert.Contains("drivestoredirect:s:", lines);
        Assert.Contains("redirectclipboard:i:1", lines);
        Assert.Contains("audiomode:i:0", lines);
        Assert.DoesNotContain("username:", content);
        Assert.DoesNotContain("desktopwidth:", content);
        Assert.DoesNotContain("desktopheight:", content);
        // Checking the bare word gateway rules out every gateway setting, not only the hostname.
        Assert.DoesNotContain("gateway", content);
        // DPAPI exists only on Windows; elsewhere the password is left for mstsc to ask.
        Assert.Equal(OperatingSystem.IsWindows(), content.Contains("password 51:b:"));
    }

    /// <summary>
    /// Line endings are normalized first, so the checks hold whether the content uses CRLF or LF.
    /// </summary>
    private static string[] Lines(string content) => content.ReplaceLineEndings("\n").Split('\n');
}
