/*
 * Window hosting an `SshTerminalHost` for one asset, optionally through a jump asset. Its size
 * comes from the asset's saved dimensions, or 1000x640 when those are null. On close, session
 * disposal runs on a thread-pool task that is not awaited, so closing doesn't block the UI thread.
 */
using OpenNodeDesk.Controls;
using OpenNodeDesk.Models;
using System.Windows;

namespace OpenNodeDesk;

public partial class SshWindow : Window
{
    public const int DefaultWidth = 1000;
    public const int DefaultHeight = 640;

    private readonly SshTerminalHost _host;

    public SshWindow(ServerAsset asset, string password, string? privateKeyPath, string? privateKeyPassphrase,
        ServerAsset? jumpAsset, string? jumpPassword)
    {
        InitializeComponent();
        Title = asset.Name + " (" + asset.Host + ")";
        Width = asset.SshWindowWidth ?? DefaultWidth;
        Height = asset.SshWindowHeight ?? DefaultHeight;
        _host = new SshTerminalHost(asset, password, privateKeyPath, privateKeyPassphrase, jumpAsset, jumpPassword);
        RootGrid.Children.Add(_host);
        Closed += (_, _) => _ = Task.Run(_host.DisposeSession);
    }
}
