/*
 * Finds a locally installed VNC viewer and turns a `ServerAsset` into a command line for it.
 * `ResolveViewer` checks a configured path, then known Program Files folders, then PATH.
 * `Describe` and `IdentifyFamily` classify an executable found that way by its file name and path
 * text. `RenderArguments` fills the host, port, username and password placeholders of a
 * whitespace-split template, and `Launch` starts the executable with the resulting argument list.
 * The only shared data are the read-only tables of known install folders and PATH executable
 * names.
 */
using System.Diagnostics;
using System.IO;
using OpenNodeDesk.Models;

namespace OpenNodeDesk.Services;

/// <summary>
/// 外部 VNC 客户端发现与启动。
///
/// 本类是本地已装发现 + 启动的契约：识别 viewer 的 family、按 family 渲染统一
/// `ServerAsset` 的 argv、把 launcher 选择抽象出来好让测试覆盖。
///
/// 关键区别：
///   - TightVNC argv 是 `host::port -password=xxx`（无 `-connect` 前缀、密码拼在第一
///     个 token 里）
///   - UltraVNC argv 是 `-connect host::port -password xxx`（带 `-connect` 前缀、
///     密码空格分隔）
/// 把这种差异硬编码在调用点会变得脆弱；用 family + argument template 表达更易扩展，
/// 也能让配置里是纯粹的命令行字符串而不是被各个 family 的 quirk 撑爆。
/// </summary>
public static class VncLauncher
{
    /// <summary>已知的本地 viewer 安装点。</summary>
    private static readonly (string GroupFolder, string ExecutableName, VncViewerFamily Family, string DefaultDisplayNameHint)[] KnownViewers =
    {
        ("TightVNC",                 "tvnviewer.exe", VncViewerFamily.TightVnc, "TightVNC Viewer"),
        ("UltraVNC",                 "vncviewer.exe", VncViewerFamily.UltraVnc, "UltraVNC Viewer"),
        ("RealVNC\\VNC Viewer",      "vncviewer.exe", VncViewerFamily.RealVnc,  "RealVNC VNC Viewer"),
        ("TigerVNC",                 "vncviewer.exe", VncViewerFamily.TigerVnc, "TigerVNC Viewer"),
    };

    /// <summary>
    /// The PATH search tries these names in this order, so a tvnviewer.exe anywhere on PATH wins
    /// over every vncviewer.exe.
    /// </summary>
    private static readonly string[] PathExecutableNames = { "tvnviewer.exe", "vncviewer.exe" };

    /// <summary>协议默认端口。</summary>
    public const int DefaultPort = ProtocolKeys.VncDefaultPort;

    /// <summary>
    /// 解析本地 viewer。
    ///
    /// 优先级：调用方明确指定路径 > Program Files / Program Files (x86) 下的已知安装点
    /// > PATH 上能命中的 viewer。都没有时返回 null——上层应当给出明确的「安装后重试
    /// 或检查路径」提示。
    /// </summary>
    public static VncViewerInfo? ResolveViewer(string? configuredPath = null)
    {
        // A configured path that is blank or does not exist is silently ignored, and discovery
        // falls through to the automatic search instead of failing.
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
        {
            return Describe(configuredPath);
        }

        var programFiles = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };

        // Roots are tried in order, and within each root the `KnownViewers` order decides, so a
        // TightVNC install under Program Files wins over any viewer under the x86 folder.
        foreach (var root in programFiles)
        {
            if (string.IsNullOrEmpty(root)) continue;
            foreach (var (groupFolder, exeName, family, hint) in KnownViewers)
            {
                var candidate = Path.Combine(root, groupFolder, exeName);
                if (File.Exists(candidate))
                {
                    // The family and hint come straight from the table row here, not from
                    // `IdentifyFamily`, because the install folder already tells which viewer it
                    // is.
                    return new VncViewerInfo(candidate, family, hint);
                }
            }
        }

        foreach (var name in PathExecutableNames)
        {
            var found = FindOnPath(name);
            // PATH hits go through `Describe`, so the family is guessed from the path text; for
            // example C:\Tools\vncviewer.exe yields Unknown with the display name "vncviewer".
            if (found != null) return Describe(found);
        }

        return null;
    }

    public static VncViewerFamily IdentifyFamily(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath)) return VncViewerFamily.Unknown;
        var fileName = Path.GetFileName(executablePath);
        // Matching is done on the lower-cased full path, and the checks run in order, so a path
        // containing both "tightvnc" and "ultravnc" is classified as TightVnc.
        var lower = executablePath.ToLowerInvariant();
        if (fileName.Equals("tvnviewer.exe", StringComparison.OrdinalIgnoreCase)
            || lower.Contains("tightvnc")) return VncViewerFamily.TightVnc;
        if (lower.Contains("ultravnc")) return VncViewerFamily.UltraVnc;
        if (lower.Contains("realvnc")) return VncViewerFamily.RealVnc;
        if (lower.Contains("tigervnc")) return VncViewerFamily.TigerVnc;
        return VncViewerFamily.Unknown;
    }

    /// <summary>
    /// RealVnc, TigerVnc and Unknown all fall to the bare host::port form, so no password argument
    /// is ever rendered for them by default.
    /// </summary>
    public static string DefaultArgumentTemplate(VncViewerFamily family) => family switch
    {
        VncViewerFamily.TightVnc => "{host}::{port} -password={password}",
        VncViewerFamily.UltraVnc => "-connect {host}::{port} -password {password}",
        _ => "{host}::{port}",
    };

    public static string DescribeFamily(VncViewerFamily family) => family switch
    {
        VncViewerFamily.TightVnc => "TightVNC",
        VncViewerFamily.UltraVnc => "UltraVNC",
        VncViewerFamily.RealVnc => "RealVNC",
        VncViewerFamily.TigerVnc => "TigerVNC",
        _ => "Unknown",
    };

    /// <summary>按 family+template 把 asset 渲染成最终 argv。</summary>
    public static IReadOnlyList<string> RenderArguments(string? template, ServerAsset asset, string? password)
    {
        ArgumentNullException.ThrowIfNull(asset);

        var host = (asset.Host ?? "").Trim();
        // A port of zero or below falls back to `DefaultPort`; for example an asset with Port 0
        // and Host "h" renders "h::" followed by that default.
        var port = asset.Port > 0 ? asset.Port : DefaultPort;
        var username = (asset.Username ?? "").Trim();
        var pwd = password ?? "";

        var tmpl = string.IsNullOrWhiteSpace(template)
            ? DefaultArgumentTemplate(VncViewerFamily.Unknown)
            : template;

        // A null separator splits on any whitespace and drops empty entries, so placeholders are
        // replaced token by token, and a substituted value that contains spaces still stays one
        // argument.
        var tokens = tmpl.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var rendered = new List<string>(tokens.Length);

        foreach (var raw in tokens)
        {
            // 没有密码时，含 `{password}` 的 token 整体跳过。
            // - 带 `=value` 的格式（TightVnc `-password=xxx`）只跳过该 token。
            // - 空格分隔格式（`-password {password}`）再把前面已加入的密码开关一并去掉，
            //   否则 viewer 会把后面的参数当成密码。
            if (raw.Contains("{password}", StringComparison.Ordinal) && pwd.Length == 0)
            {
                // Example: for "-connect {host}::{port} -password {password}" with no password,
                // the tokens "-connect", "h::5900" and "-password" are added first, then this
                // token finds "-password" last and removes it, leaving "-connect h::5900". For
                // "-password={password}" the token contains '=', so only that token is dropped.
                if (!raw.Contains('=') && rendered.Count > 0 && IsPasswordSwitch(rendered[rendered.Count - 1]))
                {
                    rendered.RemoveAt(rendered.Count - 1);
                }
                continue;
            }

            var replaced = raw
                .Replace("{host}", host, StringComparison.Ordinal)
                .Replace("{port}", port.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
                .Replace("{username}", username, StringComparison.Ordinal)
                .Replace("{password}", pwd, StringComparison.Ordinal);
            rendered.Add(replaced);
        }

        return rendered;
    }

    /// <summary>真正发起启动。调用方持 dispose process 好让我们不留下僵尸进程。</summary>
    public static Process Launch(string executablePath, IReadOnlyList<string> arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = executablePath,
            UseShellExecute = true,
        };
        // Each entry is added as a separate argument, so the runtime handles quoting rather than
        // the caller joining strings.
        foreach (var arg in arguments) psi.ArgumentList.Add(arg);
        return Process.Start(psi)!;
    }

    private static bool IsPasswordSwitch(string token)
    {
        // Accepts a '-' or '/' prefix and compares case-insensitively, so "/PASSWORD" and
        // "-passwd" count as switches, while "-password=x" or a bare "-" do not.
        if (token.Length < 2 || (token[0] != '-' && token[0] != '/')) return false;
        var body = token[1..];
        return body.Equals("password", StringComparison.OrdinalIgnoreCase)
            || body.Equals("passwd", StringComparison.OrdinalIgnoreCase);
    }

    private static VncViewerInfo Describe(string executablePath)
    {
        var family = IdentifyFamily(executablePath);
        // The hint comes from the first `KnownViewers` row of the same family. Unknown has no row,
        // so it falls back to the file name without its extension.
        foreach (var (_, _, fam, hint) in KnownViewers)
        {
            if (fam == family)
            {
                return new VncViewerInfo(executablePath, family, hint);
            }
        }
        return new VncViewerInfo(executablePath, family, Path.GetFileNameWithoutExtension(executablePath));
    }

    private static string? FindOnPath(string executableName)
    {
        var pathVar = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathVar)) return null;
        // Entries are trimmed and checked in PATH order, and the first existing file wins.
        // `Path.Combine` can throw `ArgumentException` on invalid characters; catching it per
        // entry keeps one bad entry from ending the whole search.
        foreach (var dir in pathVar.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir.Trim(), executableName);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException)
            {
                // 忽略 PATH 上的非法字符条目。
            }
        }
        return null;
    }
}
