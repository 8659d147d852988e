/*
 * Lets the user fetch server assets from a remote endpoint, review them in a checkable grid and
 * hand the checked ones back through SyncedAssets. One button drives two phases: the first fetch
 * that returns assets fills the preview, and a later click confirms the selection.
 * SyncPreviewItemViewModel wraps each asset so the grid can bind a checkbox to IsSelected while
 * Name and Host come straight from the asset.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;

namespace OpenNodeDesk;

public class SyncPreviewItemViewModel : INotifyPropertyChanged
{
    public ServerAsset Asset { get; set; }

    /// <summary>
    /// Starts true, so every fetched row is checked until the user unticks it.
    /// </summary>
    private bool _isSelected = true;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    public string Name => Asset.Name;
    public string Host => Asset.Host;

    public SyncPreviewItemViewModel(ServerAsset asset)
    {
        Asset = asset;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// FastRDP 同步对话框的本地化资源 Key。
/// </summary>
public partial class FastRdpSyncDialog
{
    public const string ResSyncTitle = "Sync_Title";
    public const string ResSyncHeader = "Sync_Header";
    public const string ResSyncDesc = "Sync_Desc";
    public const string ResSyncBaseUrl = "Sync_BaseUrl";
    public const string ResSyncToken = "Sync_Token";
    public const string ResSyncPreview = "Sync_Preview";
    public const string ResSyncBtnSync = "Sync_BtnSync";
    public const string ResBtnCancel = "Btn_Cancel";
}

/// <summary>
/// 云主机列表直连同步终端：通过快捷管理 API 远程拉取登录账号及 IP。
/// Token 允许为空。
/// </summary>
public partial class FastRdpSyncDialog : Window
{
    private readonly ObservableCollection<SyncPreviewItemViewModel> _previewItems = new ObservableCollection<SyncPreviewItemViewModel>();

    /// <summary>
    /// 最终确认同步到本地库的资产列表
    /// </summary>
    public List<ServerAsset> SyncedAssets { get; private set; } = new List<ServerAsset>();

    private static LocalizationManager L10n => LocalizationManager.Instance;

    /// <summary>
    /// Reads the text box at call time, so the caller gets whatever URL is in the box when it asks,
    /// even if no sync ran.
    /// </summary>
    public string ApiUrl => TxtBaseUrl.Text.Trim();

    public FastRdpSyncDialog(string? defaultApiUrl = null)
    {
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(defaultApiUrl))
        {
            TxtBaseUrl.Text = defaultApiUrl;
        }
        // Later additions to this collection show up in the grid without ItemsSource being set
        // again.
        GridPreview.ItemsSource = _previewItems;
    }

    private async void BtnSync_Click(object sender, RoutedEventArgs e)
    {
        string baseUrl = TxtBaseUrl.Text.Trim();
        string token = TxtToken.Text.Trim();

        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            MessageBox.Show(L10n["Sync_MsgUrlRequired"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Disabled during the network call so a second click cannot start another fetch; the
        // first-phase success path and the catch block turn it back on.
        BtnSync.IsEnabled = false;
        TxtStatus.Text = L10n["Sync_Connecting"];

        try
        {
            using var client = new FastRdpApiClient();
            TxtStatus.Text = L10n["Sync_Fetching"];
            // Every click fetches first; the branch below then picks the phase from whether the
            // preview is already filled.
            var fetchedAssets = await client.FetchAssetsFromEndpointAsync(baseUrl, token);

            // If the preview is empty and the fetch returned nothing, control falls to the confirm
            // branch, which closes the dialog with an empty SyncedAssets.
            if (_previewItems.Count == 0 && fetchedAssets.Count > 0)
            {
                // Phase 1: Deduplicate by IP and populate preview
                var deduplicated = fetchedAssets
                    .GroupBy(a => a.Host)
                    .Select(g => g.First())
                    .ToList();

                // Grouping keeps the first asset for each exact Host string, so five fetched
                // assets on hosts A, A, B, C, C give three rows, and the status shows both counts,
                // 5 and 3; hosts that differ only in case stay separate.
                foreach (var asset in deduplicated)
                {
                    _previewItems.Add(new SyncPreviewItemViewModel(asset));
                }

                TxtStatus.Text = L10n.Format("Sync_Fetched", fetchedAssets.Count, deduplicated.Count);
                BtnSync.Content = L10n["Sync_BtnConfirm"];
                BtnSync.IsEnabled = true;
            }
            else
            {
                // Phase 2: Confirm
                SyncedAssets = _previewItems
                    .Where(p => p.IsSelected)
                    .Select(p => p.Asset)
                    .ToList();

                // The short delay keeps the imported count visible before the window closes.
                TxtStatus.Text = L10n.Format("Sync_Imported", SyncedAssets.Count);
                await Task.Delay(500);

                DialogResult = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            // Any failure is shown in the status line and leaves the dialog open with the button
            // enabled, so the user can retry.
            TxtStatus.Text = L10n.Format("Sync_Error", ex.Message);
            BtnSync.IsEnabled = true;
        }
    }
}
