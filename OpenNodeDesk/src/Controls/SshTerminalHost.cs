/*
 * Hosts an SSH terminal in a WPF control, with a collapsible message bar above the terminal view.
 * The first time the terminal loads, it opens a session straight to the asset, or through a jump
 * connection whose loopback endpoint stands in for the target. On success the session and hop are
 * stored, the session is attached to the terminal, and Connected is raised. On failure any partial
 * resources are disposed, the error is shown and ConnectFailed is raised. The SFTP window later
 * uses the stored hop to reach the same endpoint, and DisposeSession releases both.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;
using VirtualTerminal;
using Renci.SshNet;

namespace OpenNodeDesk.Controls;

/// <summary>
/// 在主窗口中嵌入 SSH 终端（通过 VirtualTerminal.SecureShellSession）。
/// 负责建连、展示消息、将输入输出桥接给 TerminalView。
/// </summary>
public sealed class SshTerminalHost : Border
{
    private readonly Border _messageBar;
    private readonly TextBlock _messageText;
    private readonly SshTerminalView _terminal;

    private readonly ServerAsset _asset;
    private readonly string _password;
    private readonly string? _privateKeyPath;
    private readonly string? _privateKeyPassphrase;

    /// <summary>
    /// Assigned only after a successful connect, together with _jumpConnection. While null,
    /// OpenSftpWindow refuses to open.
    /// </summary>
    private SecureShellSession? _session;
    private SshJumpConnection? _jumpConnection;
    /// <summary>
    /// Set before the first await, so a second Loaded event during or after connecting is ignored.
    /// It is never reset, so a failed attempt is not retried by this instance.
    /// </summary>
    private bool _connectStarted;

    private static LocalizationManager L10n => LocalizationManager.Instance;

    public event Action? Connecting;
    public event Action<SecureShellSession, SshJumpConnection?>? Connected;
    public event Action<string>? ConnectFailed;
    public event Action? Disconnected;

    public SshTerminalHost(ServerAsset asset, string? password, string? privateKeyPath,
                           string? privateKeyPassphrase, ServerAsset? jumpAsset = null,
                           string? jumpPassword = null)
    {
        _asset = asset;
        // A null password becomes empty, and the direct path treats empty as no password.
        _password = password ?? "";
        _privateKeyPath = privateKeyPath;
        _privateKeyPassphrase = privateKeyPassphrase;

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        _messageBar = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3A2A2A")),
            Padding = new Thickness(10, 6, 10, 6),
            Visibility = Visibility.Collapsed
        };
        _messageText = new TextBlock
        {
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F48771")),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        _messageBar.Child = _messageText;
        Grid.SetRow(_messageBar, 0);
        grid.Children.Add(_messageBar);

        _terminal = new SshTerminalView();
        _terminal.SftpRequested += OpenSftpWindow;
        Grid.SetRow(_terminal, 1);
        grid.Children.Add(_terminal);

        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E1E"));
        Child = grid;

        _terminal.Loaded += async (s, e) =>
        {
            if (_connectStarted) return;
            _connectStarted = true;

            Connecting?.Invoke();
            ShowMessage(jumpAsset != null
                ? L10n.Format("Term_JumpConnecting", jumpAsset.Host, asset.Host, asset.Port)
                : L10n.Format("Term_Connecting", asset.Host, asset.Port));

            SecureShellSession? session = null;
            SshJumpConnection? hop = null;
            string? fail = null;
            try
            {
                // An empty or null username falls back to root. OpenSftpWindow and CreateSshClient
                // apply the same default.
                var sshUser = !string.IsNullOrEmpty(asset.Username) ? asset.Username! : "root";

                if (jumpAsset != null)
                {
                    // 先建跳板 SSH，把本地端口转发到目标 host:port
                    var jumpKeyPath = jumpAsset.SshKeyPath;
                    // This only checks that some credential text was supplied for the jump host.
                    // It does not check whether the key file exists.
                    if (string.IsNullOrWhiteSpace(jumpPassword) && string.IsNullOrWhiteSpace(jumpKeyPath))
                        throw new ArgumentException(L10n["Msg_JumpCredMissing"]);

                    // Create runs on a worker thread so the UI thread stays responsive while the
                    // jump host connects.
                    hop = await Task.Run(() => SshJumpConnection.Create(jumpAsset, jumpPassword, jumpKeyPath,
                        asset.Host, asset.Port));

                    // 通过本地端口连进去：在 hop.LoopbackHost:hop.LoopbackPort 上开 SSH 客户端
                    var client = CreateSshClient(hop.LoopbackHost, hop.LoopbackPort, sshUser,
                                                _password, privateKeyPath, privateKeyPassphrase);
                    session = new SecureShellSession(client);
                }
                else
                {
                    // A key file is preferred only if it exists on disk. A path to a missing file
                    // silently falls back to the password.
                    if (!string.IsNullOrEmpty(privateKeyPath) && File.Exists(privateKeyPath))
                    {
                        var keyPath = privateKeyPath!;
                        var keyFile = string.IsNullOrEmpty(privateKeyPassphrase)
                            ? new PrivateKeyFile(keyPath)
                            : new PrivateKeyFile(keyPath, privateKeyPassphrase!);
                        session = new SecureShellSession(asset.Host, asset.Port, sshUser, new IPrivateKeySource[] { keyFile });
                    }
                    else if (!string.IsNullOrEmpty(_password))
                    {
                        session = new SecureShellSession(asset.Host, asset.Port, sshUser, _password);
                    }
                    else
                    {
                        throw new ArgumentException(L10n["Msg_SshCredRequired"]);
                    }
                }

                // Both paths connect here, so any connect error lands in the catch below.
                await session.ConnectAsync();
            }
            catch (Exception ex)
            {
                fail = ex.Message;
                // Only the hop is released here. The session, if one was built, is disposed in the
                // failure branch below.
                hop?.Dispose();
                hop = null;
            }

            // Every branch above either assigns session or throws, so in the else branch fail is
            // always set.
            if (fail == null && session != null)
            {
                _session = session;
                _jumpConnection = hop;

                _terminal.Terminal.Session = session;
                _terminal.SetStatus(L10n["Status_Connected"]);
                _messageBar.Visibility = Visibility.Collapsed;
                _terminal.FocusTerminal();

                // The handler updates controls, so it is queued onto the terminal's Dispatcher
                // with BeginInvoke.
                session.Disconnected += (_, _) => _terminal.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowMessage(L10n["Term_Disconnected"]);
                    _terminal.SetStatus(L10n["Status_Disconnected"]);
                    Disconnected?.Invoke();
                }));

                // hop is null for a direct connection, so subscribers must handle a missing jump
                // connection.
                Connected?.Invoke(session, hop);
            }
            else
            {
                // The session may have been built before ConnectAsync failed, so it is disposed
                // here.
                session?.Dispose();
                ShowMessage(L10n.Format("Term_ConnectFailed", fail ?? ""));
                _terminal.SetStatus(L10n["Term_StatusFailed"]);
                ConnectFailed?.Invoke(fail!);
            }
        };
    }

    private void OpenSftpWindow()
    {
        if (_session == null)
        {
            ShowMessage(L10n["Sftp_NotConnected"]);
            return;
        }
        // With a jump connection, SFTP goes through the same loopback endpoint as the shell. The
        // window title still shows the real target host and port.
        var host = _jumpConnection?.LoopbackHost ?? _asset.Host;
        var port = _jumpConnection?.LoopbackPort ?? _asset.Port;
        var user = string.IsNullOrWhiteSpace(_asset.Username) ? "root" : _asset.Username!;
        // The window receives a factory rather than a client, so each call builds a fresh
        // SftpClient from the captured endpoint and credentials.
        var win = new SftpWindow(_asset.Name, $"{_asset.Host}:{_asset.Port}", () =>
            CreateSftpClient(host, port, user,
                             _password, _privateKeyPath, _privateKeyPassphrase));
        var owner = Window.GetWindow(this);
        if (owner != null) win.Owner = owner;
        win.Show();
    }

    private static SftpClient CreateSftpClient(string host, int port, string username,
                                                string? password, string? keyPath, string? passphrase)
    {
        // Same choice as the direct SSH path: an existing key file first, otherwise the password,
        // with null sent as empty.
        if (!string.IsNullOrEmpty(keyPath) && File.Exists(keyPath))
        {
            var keyFile = string.IsNullOrEmpty(passphrase)
                ? new PrivateKeyFile(keyPath)
                : new PrivateKeyFile(keyPath, passphrase);
            return new SftpClient(host, port, username, new IPrivateKeySource[] { keyFile });
        }
        return new SftpClient(host, port, username, password ?? "");
    }

    public void DisposeSession()
    {
        // Each Dispose has its own try, so a failure disposing the session cannot stop the hop
        // from being released. Because the fields are nulled afterwards, repeated calls do
        // nothing.
        try { _session?.Dispose(); } catch { }
        try { _jumpConnection?.Dispose(); } catch { }
        _session = null;
        _jumpConnection = null;
    }

    private void ShowMessage(string message)
    {
        _messageText.Text = message;
        // The bar stays visible until a successful connect collapses it. A later disconnect shows
        // it again.
        _messageBar.Visibility = Visibility.Visible;
    }

    /// <summary>复用同样逻辑为 SSH 隧道创建 SshClient。</summary>
    private static SshClient CreateSshClient(string host, int port, string username,
                                              string? password, string? keyPath, string? passphrase)
    {
        // Whitespace-only usernames also become root here, whereas the caller's own default treats
        // only null or empty that way.
        username = string.IsNullOrWhiteSpace(username) ? "root" : username;
        if (!string.IsNullOrEmpty(keyPath) && File.Exists(keyPath))
        {
            var keyFile = string.IsNullOrEmpty(passphrase)
                ? new PrivateKeyFile(keyPath)
                : new PrivateKeyFile(keyPath, passphrase);
            return new SshClient(host, port, username, new IPrivateKeySource[] { keyFile });
        }
        return new SshClient(host, port, username, password ?? "");
    }
}
