/*
 * Tests how VNC viewer command lines are built and how a viewer executable is recognised. Render
 * passes a family's default argument template, an asset and a password to RenderArguments. Its
 * expected arrays therefore pin down both the templates and how host, port and password are
 * substituted. IdentifyFamily is checked on a batch of paths, and ResolveViewer on real temporary
 * files.
 */
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;
using Xunit;

namespace OpenNodeDesk.Tests.Program;

public sealed class VncLauncherTests
{
    /// <summary>
    /// The host carries surrounding spaces, and every expected argument shows it trimmed to
    /// vnc.local. Tests derive other ports from this shared asset with record with-copies.
    /// </summary>
    private static readonly ServerAsset Asset = new() { Host = " vnc.local ", Port = 5901, Protocol = "vnc" };

    // SessionWorkspaceControl renders the family's default template when none is configured.
    private static string[] Render(VncViewerFamily family, string? password, ServerAsset? asset = null) =>
        VncLauncher.RenderArguments(VncLauncher.DefaultArgumentTemplate(family), asset ?? Asset, password).ToArray();

    [Fact]
    public void RendersEachFamilysArguments_WithPassword()
    {
        // The password "pw d" stays a single argument despite its space.
        Assert.Equal(new[] { "vnc.local::5901", "-password=pw d" }, Render(VncViewerFamily.TightVnc, "pw d"));
        Assert.Equal(new[] { "-connect", "vnc.local::5901", "-password", "pw d" }, Render(VncViewerFamily.UltraVnc, "pw d"));
        // The Unknown family's template carries no password, so the given password does not
        // appear.
        Assert.Equal(new[] { "vnc.local::5901" }, Render(VncViewerFamily.Unknown, "pw d"));
        // A port of 0 falls back to the VNC default.
        Assert.Equal(new[] { "vnc.local::5900" }, Render(VncViewerFamily.Unknown, null, Asset with { Port = 0 }));
    }

    [Fact]
    public void WithoutPassword_DropsTheSwitchTogetherWithItsValue()
    {
        Assert.Equal(new[] { "vnc.local::5901" }, Render(VncViewerFamily.TightVnc, ""));
        Assert.Equal(new[] { "-connect", "vnc.local::5901" }, Render(VncViewerFamily.UltraVnc, null));
        // In a custom template the switch standing before an empty {password} is dropped as well.
        // Other switches and their values stay in order.
        Assert.Equal(new[] { "vnc.local", "-user", "u" }, VncLauncher.RenderArguments("{host} /PASSWD {password} -user u", Asset, null));
    }

    [Fact]
    public void IdentifiesTheFamilyFromThePath()
    {
        // Recognition works from the file name or from a folder name. tvnviewer.exe and a TightVNC
        // folder both give TightVnc. A plain vncviewer.exe in an unrecognised folder, and a blank
        // path, give Unknown.
        Assert.Equal(
            new[]
            {
                VncViewerFamily.TightVnc, VncViewerFamily.TightVnc, VncViewerFamily.UltraVnc, VncViewerFamily.RealVnc,
                VncViewerFamily.TigerVnc, VncViewerFamily.Unknown, VncViewerFamily.Unknown
            },
            new[]
            {
                "/opt/bin/tvnviewer.exe", @"C:\Program Files\TightVNC\viewer.exe", @"C:\Program Files\uvnc bvba\UltraVNC\vncviewer.exe",
                @"C:\Program Files\RealVNC\VNC Viewer\vncviewer.exe", @"D:\TigerVNC\vncviewer.exe", @"C:\tools\vncviewer.exe", " "
            }.Select(VncLauncher.IdentifyFamily));
    }

    [Fact]
    public void ResolveViewer_TakesAConfiguredFileThatExists()
    {
        // Each run gets its own temporary folder, which the finally block deletes recursively even
        // when an assertion fails.
        var dir = Directory.CreateTempSubdirectory("ond-vnc-");
        try
        {
            // The file itself is the generic vncviewer.exe, so the UltraVnc family here can only
            // come from the UltraVNC folder name.
            var ultra = Path.Combine(Directory.CreateDirectory(Path.Combine(dir.FullName, "UltraVNC")).FullName, "vncviewer.exe");
            var other = Path.Combine(dir.FullName, "myviewer.exe");
            // Empty files are enough, since only the existence and the path of each file are under
            // test.
            File.WriteAllText(ultra, "");
            File.WriteAllText(other, "");

            Assert.Equal(new VncViewerInfo(ultra, VncViewerFamily.UltraVnc, "UltraVNC Viewer"), VncLauncher.ResolveViewer(ultra));
            // A viewer of no known family is named after its file.
            Assert.Equal(new VncViewerInfo(other, VncViewerFamily.Unknown, "myviewer"), VncLauncher.ResolveViewer(other));
        }
        finally
        {
            dir.Delete(true);
        }
    }
}
