using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using OpenNodeDesk.Models;

namespace OpenNodeDesk.Services;

/// <summary>
/// Opens an RDP session in the Windows client (mstsc) through a generated .rdp file. The asset
/// passed in already carries the effective size, colour depth and redirections; only the gateway
/// comes from the template.
/// </summary>
public static class RdpLauncher
{
    private const string ClientExecutable = "mstsc.exe";

    public static void Launch(ServerAsset asset, out string launchedVia, ConnectionTemplate? template, string? password)
    {
        var folder = Path.Combine(Path.GetTempPath(), "OpenNodeDesk", "rdp");
        Directory.CreateDirectory(folder);
        // One file per asset, rewritten on each launch, so the folder does not grow.
        var path = Path.Combine(folder, $"{asset.Id:N}.rdp");
        // UTF-16 with a byte order mark is the encoding mstsc itself writes.
        File.WriteAllText(path, BuildRdpFileContent(asset, template, password), Encoding.Unicode);

        var start = new ProcessStartInfo(ClientExecutable) { UseShellExecute = false };
        start.ArgumentList.Add(path);
        using var process = Process.Start(start);
        launchedVia = $"{ClientExecutable} \"{path}\"";
    }

    /// <summary>
    /// The text of the .rdp file. Size and gateway lines are written only when set, the user
    /// line only for a non-blank user, and the password only when DPAPI can protect it.
    /// </summary>
    internal static string BuildRdpFileContent(ServerAsset asset, ConnectionTemplate? template, string? password)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"full address:s:{asset.Host}:{asset.Port}");
        if (!string.IsNullOrWhiteSpace(asset.Username))
        {
            sb.AppendLine($"username:s:{asset.Username}");
        }
        // 1 = windowed, 2 = full screen.
        sb.AppendLine("screen mode id:i:1");
        if (asset.RdpWidth is { } width)
        {
            sb.AppendLine($"desktopwidth:i:{width}");
        }
        if (asset.RdpHeight is { } height)
        {
            sb.AppendLine($"desktopheight:i:{height}");
        }
        sb.AppendLine($"session bpp:i:{asset.RdpColorDepth ?? ProtocolKeys.DefaultColorDepth}");

        // Unset flags take the program's defaults: drives off, clipboard and audio on.
        sb.AppendLine(asset.RedirectDrives == true ? "drivestoredirect:s:*" : "drivestoredirect:s:");
        sb.AppendLine($"redirectclipboard:i:{(asset.RedirectClipboard != false ? 1 : 0)}");
        // audiomode 0 plays on this computer, 2 plays nowhere.
        sb.AppendLine($"audiomode:i:{(asset.RedirectAudio != false ? 0 : 2)}");

        if (!string.IsNullOrWhiteSpace(template?.RdpGateway))
        {
            sb.AppendLine($"gatewayhostname:s:{template.RdpGateway}");
            // Without these two, mstsc ignores the gateway host and connects directly.
            sb.AppendLine("gatewayusagemethod:i:1");
            sb.AppendLine("gatewayprofileusagemethod:i:1");
        }

        if (!string.IsNullOrEmpty(password))
        {
            string? blob = null;
            try
            {
                blob = ProtectPassword(password);
            }
            catch
            {
                // DPAPI exists only on Windows; without it mstsc asks for the password itself.
            }
            if (blob != null)
            {
                sb.AppendLine($"password 51:b:{blob}");
            }
        }

        return sb.ToString();
    }

    // Kept in its own method so that a machine without the DPAPI assembly fails at this call,
    // inside the caller's catch, rather than when the caller is compiled.
    private static string ProtectPassword(string password)
    {
        var protectedBytes = ProtectedData.Protect(Encoding.Unicode.GetBytes(password), null, DataProtectionScope.CurrentUser);
        return Convert.ToHexString(protectedBytes);
    }
}
