/*
 * Shows the stored connection templates in a list box, each with the number of assets that
 * reference it, and lets the user create, edit, copy and delete them. Every change follows the
 * same path: change the in-memory AssetStoreData, save the whole object through AssetStore,
 * rebuild the list with LoadTemplates, reselect the affected template and raise DataChanged for
 * the host. LoadTemplates is the one place that recounts usage, sorts, rebinds and restores the
 * selection. The list's SelectionChanged handler then fills the detail panel and enables the
 * action buttons, while CloseRequested only passes the close button click on to the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;

namespace OpenNodeDesk;

/// <summary>
/// 连接模板管理界面。支持显式排序和使用情况统计。
/// </summary>
public partial class TemplateManagementView : UserControl
{
    // L10n keys
    public const string ResWinTitle = "TmplMgmt_WinTitle";
    public const string ResHeader = "TmplMgmt_Header";
    public const string ResTemplateList = "TmplMgmt_TemplateList";
    public const string ResSortByName = "TmplMgmt_SortByName";
    public const string ResSortByUsage = "TmplMgmt_SortByUsage";
    public const string ResDetailTitle = "TmplMgmt_DetailTitle";
    public const string ResFldName = "Fld_Name";
    public const string ResFldProtocol = "Fld_Protocol";
    public const string ResFldPort = "Fld_Port";
    public const string ResFldUsername = "Fld_Username";
    public const string ResRdpSettings = "TmplMgmt_RdpSettings";
    public const string ResFldResolution = "TmplMgmt_Resolution";
    public const string ResFldColorDepth = "TmplMgmt_ColorDepth";
    public const string ResFldGateway = "TmplMgmt_Gateway";
    public const string ResRedirectSettings = "TmplMgmt_RedirectSettings";
    public const string ResRedirectDrives = "Dlg_DriveMap";
    public const string ResRedirectAudio = "Dlg_Audio";
    public const string ResRedirectClipboard = "Dlg_Clipboard";
    public const string ResBtnNew = "Btn_New";
    public const string ResBtnEdit = "Btn_Edit";
    public const string ResBtnCopy = "Btn_Copy";
    public const string ResBtnDelete = "TmplMgmt_BtnDelete";
    public const string ResBtnClose = "Btn_Close";

    /// <summary>
    /// Working copy of the stored data; handlers change it in place and then save it whole, and
    /// Reload replaces it with a fresh load.
    /// </summary>
    private readonly AssetStore _assetStore;
    private AssetStoreData _data;
    /// <summary>
    /// Stays false until _data is loaded, so sort-box events raised earlier, such as during
    /// InitializeComponent, do not reach LoadTemplates while _data is still null.
    /// </summary>
    private bool _uiReady;
    private static LocalizationManager L10n => LocalizationManager.Instance;

    public event Action? DataChanged;
    public event Action? CloseRequested;

    /// <summary>
    /// Without a supplied store, builds its own AssetStore from a null argument and loads from it.
    /// </summary>
    public TemplateManagementView() : this(new AssetStore(null)) { }

    public TemplateManagementView(AssetStore assetStore)
    {
        InitializeComponent();
        _assetStore = assetStore;
        _data = _assetStore.Load();
        _uiReady = true;
        // Index 0 is the name sort; because _uiReady is already set, this assignment can itself
        // trigger a rebuild through the sort handler.
        CmbTemplateSort.SelectedIndex = 0;
        LoadTemplates();
    }

    /// <summary>
    /// Re-reads the store and rebuilds the list, keeping the selected template when its Id still
    /// exists.
    /// </summary>
    public void Reload()
    {
        _data = _assetStore.Load();
        LoadTemplates();
    }

    /// <summary>
    /// List currently bound to LstTemplates; handlers search it by template Id after a rebuild to
    /// reselect an item.
    /// </summary>
    private List<TemplateDisplayItem> _displayItems = new();

    private void LoadTemplates()
    {
        var usageCount = CalculateUsageCount();
        // Only the Id is kept, because the rebuild creates new display items and the old selected
        // object will not be in the new list.
        var selectedId = (LstTemplates.SelectedItem as TemplateDisplayItem)?.Template.Id;
        var items = _data.Templates
            .Select(t => new TemplateDisplayItem
            {
                Template = t,
                UsageCount = usageCount.GetValueOrDefault(t.Id, 0)
            });

        // Index 1 sorts by usage, most used first, with ties broken by name; any other index,
        // including none, sorts by name using the current culture. Example: A used twice, B unused
        // and C used twice give A, C, B by usage and A, B, C by name.
        items = CmbTemplateSort?.SelectedIndex == 1
            ? items.OrderByDescending(i => i.UsageCount).ThenBy(i => i.Template.Name, StringComparer.CurrentCulture)
            : items.OrderBy(i => i.Template.Name, StringComparer.CurrentCulture);

        // Materialized once, so the bound list and later Id lookups see the same item objects.
        _displayItems = items.ToList();
        LstTemplates.ItemsSource = _displayItems;
        var selected = selectedId.HasValue ? _displayItems.FirstOrDefault(i => i.Template.Id == selectedId.Value) : null;
        // Falls back to the first item when the old selection is gone, for example just deleted,
        // and to null when the list is empty, which collapses the detail panel.
        LstTemplates.SelectedItem = selected ?? (_displayItems.Count > 0 ? _displayItems[0] : null);
    }

    private void CmbTemplateSort_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady)
        {
            return;
        }
        LoadTemplates();
    }

    /// <summary>
    /// Counts assets per TemplateId and skips assets without a template. Example: three assets on
    /// T1, one on T2 and one with none give {T1: 3, T2: 1}. LoadTemplates reads any Id missing from
    /// the result as 0.
    /// </summary>
    private Dictionary<Guid, int> CalculateUsageCount()
    {
        var usage = new Dictionary<Guid, int>();
        foreach (var asset in _data.Assets)
        {
            if (asset.TemplateId.HasValue)
            {
                usage[asset.TemplateId.Value] = usage.GetValueOrDefault(asset.TemplateId.Value, 0) + 1;
            }
        }
        return usage;
    }

    private void LstTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, or one that is not a display item, hides the details and disables
        // every button that needs a selected template.
        if (LstTemplates.SelectedItem is TemplateDisplayItem item)
        {
            DisplayTemplateDetails(item.Template);
            BtnEdit.IsEnabled = true;
            BtnCopy.IsEnabled = true;
            BtnDelete.IsEnabled = true;
        }
        else
        {
            PanelDetails.Visibility = Visibility.Collapsed;
            BtnEdit.IsEnabled = false;
            BtnCopy.IsEnabled = false;
            BtnDelete.IsEnabled = false;
        }
    }

    private void DisplayTemplateDetails(ConnectionTemplate template)
    {
        PanelDetails.Visibility = Visibility.Visible;
        TxtDetailName.Text = template.Name;
        TxtDetailProtocol.Text = template.Protocol;
        TxtDetailPort.Text = template.Port.ToString();
        // Empty or whitespace-only values show placeholder text, and each ?? fallback applies when
        // the localization lookup yields null.
        TxtDetailUsername.Text = string.IsNullOrWhiteSpace(template.Username) ? (L10n["TmplMgmt_NoValue"] ?? "-") : template.Username;
        TxtDetailResolution.Text = $"{template.RdpWidth} x {template.RdpHeight}";
        TxtDetailColorDepth.Text = $"{template.RdpColorDepth} {L10n["TmplMgmt_Bit"] ?? "位"}";
        TxtDetailGateway.Text = string.IsNullOrWhiteSpace(template.RdpGateway) ? (L10n["TmplMgmt_NoGateway"] ?? "无网关") : template.RdpGateway;
        ChkDetailDrives.IsChecked = template.RedirectDrives;
        ChkDetailAudio.IsChecked = template.RedirectAudio;
        ChkDetailClipboard.IsChecked = template.RedirectClipboard;
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new TemplateEditDialog(null);
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            _data.Templates.Add(dialog.Result);
            _assetStore.Save(_data);
            LoadTemplates();
            // Reselects the new template by Id, since LoadTemplates would otherwise restore the
            // previous selection.
            LstTemplates.SelectedItem = _displayItems.FirstOrDefault(i => i.Template.Id == dialog.Result.Id);
            DataChanged?.Invoke();
        }
    }

    private void BtnEdit_Click(object sender, RoutedEventArgs e)
    {
        if (LstTemplates.SelectedItem is not TemplateDisplayItem item) return;

        var dialog = new TemplateEditDialog(item.Template);
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            // Finds the position by the original template's Id so the edited result replaces it in
            // place; if that template is no longer in _data, nothing is saved.
            var idx = _data.Templates.FindIndex(t => t.Id == item.Template.Id);
            if (idx >= 0)
            {
                _data.Templates[idx] = dialog.Result;
                _assetStore.Save(_data);
                LoadTemplates();
                LstTemplates.SelectedItem = _displayItems.FirstOrDefault(i => i.Template.Id == dialog.Result.Id);
                DataChanged?.Invoke();
            }
        }
    }

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        if (LstTemplates.SelectedItem is not TemplateDisplayItem item) return;

        // Record copy with a fresh Id and a suffixed name, for example "Office" becomes "Office -
        // " plus the localized copy word. The dialog edits this copy, and it is added only when
        // the user confirms.
        var copy = item.Template with
        {
            Id = Guid.NewGuid(),
            Name = item.Template.Name + " - " + (L10n["TmplMgmt_Copy"] ?? "副本")
        };

        var dialog = new TemplateEditDialog(copy);
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            _data.Templates.Add(dialog.Result);
            _assetStore.Save(_data);
            LoadTemplates();
            LstTemplates.SelectedItem = _displayItems.FirstOrDefault(i => i.Template.Id == dialog.Result.Id);
            DataChanged?.Invoke();
        }
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (LstTemplates.SelectedItem is not TemplateDisplayItem item) return;

        // Templates in use get a warning that names the asset count, and unused ones get a plain
        // question. Any answer other than Yes leaves everything unchanged.
        if (item.UsageCount > 0)
        {
            if (MessageBox.Show(
                string.Format(L10n["TmplMgmt_DeleteWarning"] ?? "该模板被 {0} 个资产使用，删除后这些资产将使用顶栏默认值。\n\n确定要删除吗？", item.UsageCount),
                L10n["TmplMgmt_DeleteTitle"] ?? "确认删除",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
        }
        else if (MessageBox.Show(L10n["TmplMgmt_DeleteConfirm"] ?? "确定要删除该模板吗？", L10n["TmplMgmt_DeleteTitle"] ?? "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _data.Templates.RemoveAll(t => t.Id == item.Template.Id);
        // Clears the reference on every asset that used the deleted template, replacing each
        // record through with, so no asset keeps pointing at a removed template.
        for (var i = 0; i < _data.Assets.Count; i++)
        {
            if (_data.Assets[i].TemplateId == item.Template.Id)
            {
                _data.Assets[i] = _data.Assets[i] with { TemplateId = null };
            }
        }
        _assetStore.Save(_data);
        // There is no explicit reselection: the deleted Id is gone, so LoadTemplates selects the
        // first remaining template, or none.
        LoadTemplates();
        DataChanged?.Invoke();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke();
    }

    private sealed class TemplateDisplayItem
    {
        public ConnectionTemplate Template { get; init; } = null!;
        public int UsageCount { get; init; }

        /// <summary>
        /// List text for the usage count; a count of zero gives the unused wording.
        /// </summary>
        public string UsageText => UsageCount > 0 ? $"被 {UsageCount} 个资产使用" : "未被使用";
    }
}
