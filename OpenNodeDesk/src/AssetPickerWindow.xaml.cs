using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OpenNodeDesk;

/// <summary>
/// 资产选择器：从资产清单中选一台打开会话 / Picks one asset to open as a session.
/// </summary>
public partial class AssetPickerWindow : Window
{
    /// <summary>The chosen asset; stays null when the dialog is cancelled or nothing is selected.</summary>
    public ServerAssetViewModel? SelectedAsset { get; private set; }

    public AssetPickerWindow(List<ServerAssetViewModel> assets)
    {
        InitializeComponent();
        LstAssets.ItemsSource = assets;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        SelectedAsset = LstAssets.SelectedItem as ServerAssetViewModel;
        DialogResult = true;
    }

    // Attached to each row, so a double-click on empty space or the header does not close the
    // dialog.
    private void Item_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListViewItem { DataContext: ServerAssetViewModel asset })
        {
            SelectedAsset = asset;
            DialogResult = true;
        }
    }
}
