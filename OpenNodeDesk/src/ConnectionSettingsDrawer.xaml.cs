/*
 * Drives a WPF side drawer that edits connection settings either for one server asset or for one
 * connection template. BindAsset or BindTemplate fills the controls and the shared state in
 * _currentAsset, _currentTemplate and _boundTemplate. Combo, text box and check box handlers then
 * keep a read-only preview of the effective RDP values current, with each value tagged as coming
 * from the asset, the template or the fallback. BtnApply_Click copies the asset with the edited
 * values and raises Applied. BtnSaveAsTemplate_Click builds a fresh ConnectionTemplate from the
 * same controls and raises TemplateSaved.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;

namespace OpenNodeDesk;

/// <summary>
/// 连接设置抽屉 —— 资产选择、协议参数、模板绑定、生效参数预览。
///
/// 视觉基础类：Card/CardElevated、FieldGroup、SectionHeader、GhostButton、Badge
/// 按钮类型：主按钮(SubmitButton) = 保存并应用；Ghost = 另存为模板/关闭；Secondary = 浏览
/// 文案风格：动词+名词 / ParamSource 三态标注 / 动作型语气
/// </summary>
public partial class ConnectionSettingsDrawer : UserControl
{
    // ------------------------------------------------------------------
    //  Resource keys
    // ------------------------------------------------------------------
    private string _sourceTemplateName = string.Empty;

    // 节标题 / 分组
    public const string ResDrawerTitle  = "Drawer_Title";
    /// <summary>
    /// Public constants naming string resource keys; within this class only ResSourceCustom is
    /// read, as the L10n indexer key for the default source label.
    /// </summary>
    public const string ResSec1         = "Drawer_Sec1";
    public const string ResAssetName    = "Drawer_AssetName";
    public const string ResTarget       = "Drawer_Target";
    public const string ResProtocolType = "Drawer_ProtocolType";
    public const string ResApplyTemplate = "Drawer_ApplyTemplate";
    public const string ResParamSource   = "Drawer_ParamSource";
    public const string ResSourceCustom  = "Drawer_SourceCustom";
    public const string ResSec2          = "Drawer_Sec2";

    // 展示窗口
    public const string ResSshWindowSize  = "Setting_SshWindowSize";
    public const string ResScreen14       = "Btn_Screen14";
    public const string ResScreen16       = "Btn_Screen16";
    public const string ResScreen19       = "Btn_Screen19";
    public const string ResSplitH         = "Btn_SplitH";
    public const string ResSplitV         = "Btn_SplitV";

    // 会话屏幕
    public const string ResResolutionMode = "Drawer_ResolutionMode";
    public const string ResResFit         = "Drawer_ResFit";
    public const string ResRes1080p       = "Drawer_Res1080p";
    public const string ResRes2k         = "Drawer_Res2k";
    public const string ResRes4k          = "Drawer_Res4k";
    public const string ResResCustom      = "Drawer_ResCustom";
    public const string ResWidth          = "Drawer_Width";
    public const string ResHeight         = "Drawer_Height";
    public const string ResColorDepth     = "Drawer_ColorDepth";
    public const string ResDepth8         = "Drawer_Depth8";
    public const string ResDepth15        = "Drawer_Depth15";
    public const string ResDepth16        = "Drawer_Depth16";
    public const string ResDepth24        = "Drawer_Depth24";
    public const string ResDepth32        = "Drawer_Depth32";
    public const string ResNegotiationWarn = "Drawer_NegotiationWarn";

    // RDP 设备重定向
    public const string ResSec3          = "Drawer_Sec3";
    public const string ResChkDrive       = "Drawer_ChkDrive";
    public const string ResChkAudio       = "Drawer_ChkAudio";
    public const string ResChkClipboard   = "Drawer_ChkClipboard";
    public const string ResComplianceHint = "Drawer_ComplianceHint";

    // 高级 / 通道
    public const string ResSec4           = "Drawer_Sec4";
    public const string ResGateway        = "Drawer_Gateway";
    public const string ResGatewayHint    = "Drawer_GatewayHint";
    public const string ResSshPort        = "Drawer_SshPort";
    public const string ResSshUser        = "Drawer_SshUser";
    public const string ResKeyPath        = "Drawer_KeyPath";
    public const string ResBtnBrowse      = "Btn_Browse";

    // 底栏
    public const string ResSaveAsTemplate = "Drawer_SaveAsTemplate";
    public const string ResSaveApply      = "Drawer_SaveApply";

    // ------------------------------------------------------------------
    //  Localization
    // ------------------------------------------------------------------
    private static LocalizationManager L10n => LocalizationManager.Instance;

    /// <summary>
    /// Stores the header source state and redraws its label at once; templateName is shown only for
    /// the Inherited kind, and the empty default leaves it blank for every other kind.
    /// </summary>
    private void SetSource(ParamSourceKind kind, string templateName = "")
    {
        _sourceKind = kind;
        _sourceTemplateName = templateName;
        UpdateParamSourceText();
    }

    /// <summary>
    /// Maps the source kind to a localized label; Custom has no arm of its own and falls to the
    /// default case, which uses ResSourceCustom. This runs again after each language change, so the
    /// stored kind and template name must stay current.
    /// </summary>
    private void UpdateParamSourceText()
    {
        TxtParamSource.Text = _sourceKind switch
        {
            ParamSourceKind.Inherited => L10n.Format("Drawer_SourceInherit", _sourceTemplateName),
            ParamSourceKind.FullCustom => L10n["Drawer_SourceFullCustom"],
            ParamSourceKind.TemplateOnly => L10n["Drawer_SourceTemplateOnly"],
            _ => L10n[ResSourceCustom],
        };
    }

    /// <summary>
    /// Rebuilds the header lines that come from formatted resources: template mode wins when
    /// _boundTemplate is set, otherwise the asset's name and host:port are shown, and with neither
    /// bound only the source label changes. TxtProtocolTag is left alone because it holds no
    /// resource text.
    /// </summary>
    private void RefreshLocalizedText()
    {
        if (_boundTemplate is not null)
        {
            TxtAssetName.Text = L10n.Format("Drawer_TemplatePrefix", _boundTemplate.Name);
            TxtTargetAddress.Text = L10n.Format("Drawer_PortLabel", _boundTemplate.Port);
        }
        else if (_currentAsset is not null)
        {
            TxtAssetName.Text = _currentAsset.Name;
            TxtTargetAddress.Text = $"{_currentAsset.Host}:{_currentAsset.Port}";
        }

        UpdateParamSourceText();
    }

    // ------------------------------------------------------------------

    public event Action<ServerAsset>? Applied;
    /// <summary>
    /// Applied carries the copied asset after Save and Apply, TemplateSaved carries each newly
    /// built template, and Closed is raised only by the close button, not by Apply.
    /// </summary>
    public event Action<ConnectionTemplate>? TemplateSaved;
    public event Action? Closed;

    /// <summary>
    /// The asset being edited: BindAsset sets it, BindTemplate clears it, and Apply replaces it
    /// with the updated copy, so a later Apply starts from the saved values.
    /// </summary>
    private ServerAsset? _currentAsset;
    /// <summary>
    /// The template whose values the asset inherits or, in template mode, the template itself; the
    /// resolution, depth and redirect getters label a value as Template whenever this is set and
    /// the asset has no value of its own.
    /// </summary>
    private ConnectionTemplate? _currentTemplate;
    /// <summary>
    /// Set only in template mode, where RefreshLocalizedText uses it to pick the template header.
    /// </summary>
    private ConnectionTemplate? _boundTemplate;
    /// <summary>
    /// Kept in the same order as the combo entries after the leading none entry, so combo index i
    /// maps to _templates[i - 1].
    /// </summary>
    private ObservableCollection<ConnectionTemplate> _templates = new();
    private ParamSourceKind _sourceKind = ParamSourceKind.Custom;

    /// <summary>
    /// Header states: FullCustom when the asset has no template, Custom when its TemplateId matches
    /// no loaded template, Inherited when a template is found or picked, and TemplateOnly when a
    /// template is edited directly.
    /// </summary>
    private enum ParamSourceKind { Custom, FullCustom, TemplateOnly, Inherited }

    public ConnectionSettingsDrawer()
    {
        InitializeComponent();
        // The lambda subscribes to the shared LocalizationManager instance, so the header and
        // source label follow each language change.
        L10n.LanguageChanged += (_, __) => RefreshLocalizedText();
    }

    /// <summary>
    /// Builds the combo as plain strings: the localized none entry first, then one summary per
    /// template in the given order. The sequence is copied into a new collection, so later changes
    /// to the caller's sequence do not show here until the next call.
    /// </summary>
    public void LoadTemplates(IEnumerable<ConnectionTemplate> templates)
    {
        _templates = new ObservableCollection<ConnectionTemplate>(templates);
        var items = new List<string> { L10n["Fld_TemplateNone"] };
        items.AddRange(_templates.Select(t => t.GetDisplaySummary()));
        CmbTemplates.ItemsSource = items;
    }

    /// <summary>
    /// Fills every control from the asset, resolving each value from the asset first, then the
    /// linked template, then a built-in default, shows the panels for its protocol and makes the
    /// drawer visible. The three state fields are reset before LoadTemplates so the template lookup
    /// starts clean, and the preview is computed last, once all controls hold their values.
    /// </summary>
    public void BindAsset(ServerAsset asset, IEnumerable<ConnectionTemplate> templates)
    {
        _currentAsset = asset;
        _currentTemplate = null;
        _boundTemplate = null;
        LoadTemplates(templates);

        // Header
        TxtAssetName.Text = asset.Name;
        TxtTargetAddress.Text = $"{asset.Host}:{asset.Port}";
        TxtProtocolTag.Text = asset.Protocol.ToUpperInvariant();

        // Template
        if (asset.TemplateId is Guid)
        {
            // Looks the template up by Id in the freshly loaded list; an Id with no match drops to
            // the none entry and the Custom source state.
            var idx = _templates.ToList().FindIndex(t => t.Id == asset.TemplateId);
            if (idx >= 0)
            {
                // Changing SelectedIndex raises CmbTemplates_SelectionChanged when the index
                // differs; since _currentAsset is already set, that handler copies the template's
                // size and redirects into the controls, and the steps below then set those fields
                // again.
                CmbTemplates.SelectedIndex = idx + 1; // +1 for "无模板" item
                _currentTemplate = _templates[idx];
                SetSource(ParamSourceKind.Inherited, _currentTemplate.Name);
            }
            else
            {
                CmbTemplates.SelectedIndex = 0; // 无模板
                SetSource(ParamSourceKind.Custom);
            }
        }
        else
        {
            CmbTemplates.SelectedIndex = 0;
            SetSource(ParamSourceKind.FullCustom);
        }

        // Resolution
        if (asset.RdpWidth is not null && asset.RdpHeight is not null)
        {
            // Both dimensions must be stored for the asset's size to be shown; with only one of
            // them set, the text boxes keep whatever they held and mode 0 is selected.
            TxtWidth.Text = asset.RdpWidth.Value.ToString();
            TxtHeight.Text = asset.RdpHeight.Value.ToString();
            // Auto-select custom mode in combo
            CmbResolutionMode.SelectedIndex = 3; // Custom
        }
        else
        {
            CmbResolutionMode.SelectedIndex = 0; // Session
        }

        // Color depth: the asset's own, then the template's, then 32.
        var colorDepth = asset.RdpColorDepth ?? _currentTemplate?.RdpColorDepth ?? ProtocolKeys.DefaultColorDepth;
        // Selects the item whose Tag text equals the depth, e.g. Tag "24" for 24; an unmatched
        // depth selects the fifth item. Every item must be a ComboBoxItem, or Cast throws.
        CmbColorDepth.SelectedItem = CmbColorDepth.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => i.Tag?.ToString() == colorDepth.ToString())
            ?? CmbColorDepth.Items[4]; // default 32

        // Redirect: the asset's own, then the template's, then the defaults.
        ChkDriveMap.IsChecked = asset.RedirectDrives ?? _currentTemplate?.RedirectDrives ?? false;
        ChkAudio.IsChecked = asset.RedirectAudio ?? _currentTemplate?.RedirectAudio ?? true;
        ChkClipboard.IsChecked = asset.RedirectClipboard ?? _currentTemplate?.RedirectClipboard ?? true;

        // Protocol visibility
        if (asset.Protocol.Equals(ProtocolKeys.Ssh, StringComparison.OrdinalIgnoreCase))
        {
            PanelRdpOnly.Visibility = Visibility.Collapsed;
            PanelSshWindowOnly.Visibility = Visibility.Visible;
            PanelRdpSpecific.Visibility = Visibility.Collapsed;
            PanelSshSpecific.Visibility = Visibility.Visible;
            // The SSH port box shows the asset's main Port, which Apply writes back for SSH
            // assets.
            TxtSshPort.Text = asset.Port.ToString();
            TxtSshUsername.Text = asset.Username;
            TxtSshKeyPath.Text = asset.SshKeyPath ?? string.Empty;
            // Window size resolves from the asset, then the template, then the SshWindow defaults,
            // so these boxes are never left empty.
            TxtSshWidth.Text  = (asset.SshWindowWidth  ?? _currentTemplate?.SshWindowWidth  ?? SshWindow.DefaultWidth).ToString();
            TxtSshHeight.Text = (asset.SshWindowHeight ?? _currentTemplate?.SshWindowHeight ?? SshWindow.DefaultHeight).ToString();
        }
        else if (asset.Protocol.Equals(ProtocolKeys.Vnc, StringComparison.OrdinalIgnoreCase))
        {
            // VNC hides all four protocol panels; the preview hides itself as well because the
            // protocol is not RDP.
            PanelRdpOnly.Visibility = Visibility.Collapsed;
            PanelSshWindowOnly.Visibility = Visibility.Collapsed;
            PanelRdpSpecific.Visibility = Visibility.Collapsed;
            PanelSshSpecific.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Every protocol other than SSH and VNC gets the RDP panels, though the preview
            // appears only when the protocol equals ProtocolKeys.Rdp, ignoring case.
            PanelRdpOnly.Visibility = Visibility.Visible;
            PanelSshWindowOnly.Visibility = Visibility.Collapsed;
            PanelRdpSpecific.Visibility = Visibility.Visible;
            PanelSshSpecific.Visibility = Visibility.Collapsed;
            // The gateway box shows only the template's gateway and is emptied when there is no
            // template; the asset copy built in BtnApply_Click does not carry this box.
            TxtRdpGateway.Text = _currentTemplate?.RdpGateway ?? string.Empty;
        }

        Visibility = Visibility.Visible;
        // Shown again because BindTemplate hides the combo.
        CmbTemplates.Visibility = Visibility.Visible;
        
        // 绑定后更新优先级预览
        UpdateEffectiveParamsPreview();
    }

    /// <summary>
    /// Switches the drawer to template mode: the asset is cleared, so Apply only hides the drawer,
    /// and the template combo is hidden. Every control is filled straight from the template, with
    /// no fallback chain except the fifth depth item and an empty key path.
    /// </summary>
    public void BindTemplate(ConnectionTemplate template)
    {
        _currentTemplate = template;
        _currentAsset = null;
        _boundTemplate = template;
        TxtAssetName.Text = L10n.Format("Drawer_TemplatePrefix", template.Name);
        TxtTargetAddress.Text = L10n.Format("Drawer_PortLabel", template.Port);
        TxtProtocolTag.Text = template.Protocol.ToUpperInvariant();

        SetSource(ParamSourceKind.TemplateOnly);
        CmbTemplates.Visibility = Visibility.Collapsed;

        // Template sizes are always shown with mode index 3, the same index BindAsset uses for
        // stored asset sizes.
        TxtWidth.Text = template.RdpWidth.ToString();
        TxtHeight.Text = template.RdpHeight.ToString();
        CmbResolutionMode.SelectedIndex = 3;

        var colorDepth = template.RdpColorDepth;
        CmbColorDepth.SelectedItem = CmbColorDepth.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => i.Tag?.ToString() == colorDepth.ToString())
            ?? CmbColorDepth.Items[4];

        ChkDriveMap.IsChecked = template.RedirectDrives;
        ChkAudio.IsChecked = template.RedirectAudio;
        ChkClipboard.IsChecked = template.RedirectClipboard;

        if (template.Protocol.Equals(ProtocolKeys.Ssh, StringComparison.OrdinalIgnoreCase))
        {
            PanelRdpOnly.Visibility        = Visibility.Collapsed;
            PanelSshWindowOnly.Visibility  = Visibility.Visible;
            PanelRdpSpecific.Visibility    = Visibility.Collapsed;
            PanelSshSpecific.Visibility    = Visibility.Visible;
            TxtSshPort.Text     = template.Port.ToString();
            TxtSshUsername.Text = template.Username;
            TxtSshKeyPath.Text  = template.SshKeyPath ?? string.Empty;
            TxtSshWidth.Text    = template.SshWindowWidth.ToString();
            TxtSshHeight.Text   = template.SshWindowHeight.ToString();
        }
        else if (template.Protocol.Equals(ProtocolKeys.Vnc, StringComparison.OrdinalIgnoreCase))
        {
            PanelRdpOnly.Visibility        = Visibility.Collapsed;
            PanelSshWindowOnly.Visibility  = Visibility.Collapsed;
            PanelRdpSpecific.Visibility    = Visibility.Collapsed;
            PanelSshSpecific.Visibility    = Visibility.Collapsed;
        }
        else
        {
            PanelRdpOnly.Visibility        = Visibility.Visible;
            PanelSshWindowOnly.Visibility  = Visibility.Collapsed;
            PanelRdpSpecific.Visibility    = Visibility.Visible;
            PanelSshSpecific.Visibility    = Visibility.Collapsed;
            TxtRdpGateway.Text             = template.RdpGateway;
        }

        // CmbTemplates stays collapsed here, and its handler also returns when no asset is bound,
        // so the template being edited cannot be swapped.
        Visibility = Visibility.Visible;
        
        // 绑定后更新优先级预览
        UpdateEffectiveParamsPreview();
    }

    // ------------------------------------------------------------------
    //  Effective Parameters Preview
    // ------------------------------------------------------------------
    
    private void UpdateEffectiveParamsPreview()
    {
        // Before any Bind call both fields are null and there is nothing to preview, so the panel
        // is left as it is.
        if (_currentAsset is null && _boundTemplate is null) return;
        
        // The asset's protocol wins, then the bound template's.
        var protocol = _currentAsset?.Protocol ?? _boundTemplate?.Protocol ?? ProtocolKeys.Rdp;
        
        // 仅在 RDP 模式下显示
        if (!protocol.Equals(ProtocolKeys.Rdp, StringComparison.OrdinalIgnoreCase))
        {
            PanelEffectiveParams.Visibility = Visibility.Collapsed;
            return;
        }
        
        PanelEffectiveParams.Visibility = Visibility.Visible;
        
        // 计算有效分辨率
        var (effectiveWidth, effectiveHeight, resSource) = GetEffectiveResolution();
        // Each row takes a value and a source from its getter, shows the value, and renders the
        // source as a labelled dot with a matching colour; all six rows follow this pattern.
        TxtEffectiveResolution.Text = $"{effectiveWidth} × {effectiveHeight}";
        TxtEffectiveResolutionSource.Text = GetSourceIcon(resSource);
        TxtEffectiveResolutionSource.Foreground = GetSourceBrush(resSource);
        
        // 计算有效位深
        var (effectiveColorDepth, depthSource) = GetEffectiveColorDepth();
        TxtEffectiveColorDepth.Text = $"{effectiveColorDepth} 位";
        TxtEffectiveColorDepthSource.Text = GetSourceIcon(depthSource);
        TxtEffectiveColorDepthSource.Foreground = GetSourceBrush(depthSource);
        
        // 计算有效网关
        var (effectiveGateway, gatewaySource) = GetEffectiveGateway();
        // A blank gateway is shown as the not-set text rather than as an empty cell.
        TxtEffectiveGateway.Text = string.IsNullOrWhiteSpace(effectiveGateway) ? "未设置" : effectiveGateway;
        TxtEffectiveGatewaySource.Text = GetSourceIcon(gatewaySource);
        TxtEffectiveGatewaySource.Foreground = GetSourceBrush(gatewaySource);
        
        // 计算有效驱动器重定向
        var (effectiveDrive, driveSource) = GetEffectiveRedirectDrive();
        TxtEffectiveDrive.Text = effectiveDrive ? "启用" : "禁用";
        TxtEffectiveDriveSource.Text = GetSourceIcon(driveSource);
        TxtEffectiveDriveSource.Foreground = GetSourceBrush(driveSource);
        
        // 计算有效音频重定向
        var (effectiveAudio, audioSource) = GetEffectiveRedirectAudio();
        TxtEffectiveAudio.Text = effectiveAudio ? "启用" : "禁用";
        TxtEffectiveAudioSource.Text = GetSourceIcon(audioSource);
        TxtEffectiveAudioSource.Foreground = GetSourceBrush(audioSource);
        
        // 计算有效剪贴板重定向
        var (effectiveClipboard, clipboardSource) = GetEffectiveRedirectClipboard();
        TxtEffectiveClipboard.Text = effectiveClipboard ? "启用" : "禁用";
        TxtEffectiveClipboardSource.Text = GetSourceIcon(clipboardSource);
        TxtEffectiveClipboardSource.Foreground = GetSourceBrush(clipboardSource);
    }
    
    /// <summary>
    /// Returns the typed size only when both boxes parse and either the asset stores both
    /// dimensions (Asset) or a template is selected (Template); otherwise it returns 1920 × 1080
    /// with Fallback. For example, with no stored size, no template and the boxes reading 2560 and
    /// 1440, the result is still 1920 × 1080 Fallback.
    /// </summary>
    private (int width, int height, ParamSource source) GetEffectiveResolution()
    {
        // 优先级：Asset > Template > 全局默认
        if (int.TryParse(TxtWidth.Text, out var w) && int.TryParse(TxtHeight.Text, out var h))
        {
            if (_currentAsset?.RdpWidth.HasValue == true && _currentAsset.RdpHeight.HasValue)
                return (w, h, ParamSource.Asset);
            
            if (_currentTemplate is not null)
                return (w, h, ParamSource.Template);
        }
        
        return (1920, 1080, ParamSource.Fallback);
    }
    
    /// <summary>
    /// Reads the depth from the selected item's Tag. The label is Asset if the asset stores a depth
    /// and Template if a template is selected; with neither, or with an unparsable Tag, the preview
    /// shows ProtocolKeys.DefaultColorDepth as Fallback, whatever the combo displays.
    /// </summary>
    private (int depth, ParamSource source) GetEffectiveColorDepth()
    {
        if (CmbColorDepth.SelectedItem is ComboBoxItem item && 
            int.TryParse(item.Tag?.ToString(), out var depth))
        {
            if (_currentAsset?.RdpColorDepth.HasValue == true)
                return (depth, ParamSource.Asset);
            
            if (_currentTemplate is not null)
                return (depth, ParamSource.Template);
        }
        
        return (ProtocolKeys.DefaultColorDepth, ParamSource.Fallback);
    }
    
    /// <summary>
    /// Only the box text is shown. The source is Template when an asset is bound and the template
    /// also has a non-blank gateway, otherwise Asset, including in template mode where no asset
    /// exists. A blank box yields an empty string with Fallback.
    /// </summary>
    private (string gateway, ParamSource source) GetEffectiveGateway()
    {
        var gateway = TxtRdpGateway.Text;
        if (!string.IsNullOrWhiteSpace(gateway))
        {
            if (_currentAsset is not null)
            {
                // 检查模板是否设置了网关
                var templateGateway = _currentTemplate?.RdpGateway;
                if (!string.IsNullOrWhiteSpace(templateGateway))
                    return (gateway, ParamSource.Template);
            }
            return (gateway, ParamSource.Asset);
        }
        
        return (string.Empty, ParamSource.Fallback);
    }
    
    /// <summary>
    /// An indeterminate check box reads as false here, matching the drive default in BindAsset; the
    /// label depends only on whether the asset stores a value or a template is selected, never on
    /// the box's state.
    /// </summary>
    private (bool enabled, ParamSource source) GetEffectiveRedirectDrive()
    {
        var enabled = ChkDriveMap.IsChecked ?? false;
        
        if (_currentAsset?.RedirectDrives.HasValue == true)
            return (enabled, ParamSource.Asset);
        
        if (_currentTemplate is not null)
            return (enabled, ParamSource.Template);
        
        return (enabled, ParamSource.Fallback);
    }
    
    /// <summary>
    /// Same rule as the drive row, except that an indeterminate box counts as enabled, matching the
    /// audio default of true.
    /// </summary>
    private (bool enabled, ParamSource source) GetEffectiveRedirectAudio()
    {
        var enabled = ChkAudio.IsChecked ?? true;
        
        if (_currentAsset?.RedirectAudio.HasValue == true)
            return (enabled, ParamSource.Asset);
        
        if (_currentTemplate is not null)
            return (enabled, ParamSource.Template);
        
        return (enabled, ParamSource.Fallback);
    }
    
    /// <summary>
    /// Clipboard follows the audio rule and defaults to enabled.
    /// </summary>
    private (bool enabled, ParamSource source) GetEffectiveRedirectClipboard()
    {
        var enabled = ChkClipboard.IsChecked ?? true;
        
        if (_currentAsset?.RedirectClipboard.HasValue == true)
            return (enabled, ParamSource.Asset);
        
        if (_currentTemplate is not null)
            return (enabled, ParamSource.Template);
        
        return (enabled, ParamSource.Fallback);
    }
    
    /// <summary>
    /// Labels for the preview source column; any other value gives an empty string.
    /// </summary>
    private string GetSourceIcon(ParamSource source) => source switch
    {
        ParamSource.Asset => "🔵 资产配置",
        ParamSource.Template => "🟢 绑定模板",
        ParamSource.Fallback => "⚪ 顶栏兜底",
        _ => ""
    };
    
    /// <summary>
    /// A new brush is created on each call, so every refresh assigns fresh brush objects; the
    /// default arm uses the shared gray brush.
    /// </summary>
    private Brush GetSourceBrush(ParamSource source) => source switch
    {
        ParamSource.Asset => new SolidColorBrush(Color.FromRgb(0x42, 0x85, 0xF4)),    // 蓝色
        ParamSource.Template => new SolidColorBrush(Color.FromRgb(0x34, 0xA8, 0x53)), // 绿色
        ParamSource.Fallback => new SolidColorBrush(Color.FromRgb(0x9E, 0x9E, 0x9E)), // 灰色
        _ => Brushes.Gray
    };
    
    /// <summary>
    /// Per-row source of a previewed value, kept apart from ParamSourceKind, which only drives the
    /// header label.
    /// </summary>
    private enum ParamSource { Asset, Template, Fallback }

    // ------------------------------------------------------------------
    //  Event handlers
    // ------------------------------------------------------------------

    private void CmbTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Acts only in asset mode; in template mode the combo is hidden and _currentAsset is null.
        if (_currentAsset is null) return;

        var sel = CmbTemplates.SelectedIndex;
        // Index 0 is the none entry: the template link is dropped but the controls keep their
        // current values, and Apply then stores TemplateId as null.
        if (sel == 0)
        {
            _currentTemplate = null;
            SetSource(ParamSourceKind.FullCustom);
            UpdateEffectiveParamsPreview();
            return;
        }

        // Values outside 1..Count, such as -1 for no selection, are ignored.
        if (sel > 0 && sel <= _templates.Count)
        {
            var tpl = _templates[sel - 1];
            _currentTemplate = tpl;
            SetSource(ParamSourceKind.Inherited, tpl.Name);
            // Copies the template's size, redirects and protocol fields into the controls,
            // replacing the asset's values on screen; the depth combo and the resolution mode are
            // not changed.
            TxtWidth.Text = tpl.RdpWidth.ToString();
            TxtHeight.Text = tpl.RdpHeight.ToString();
            ChkDriveMap.IsChecked = tpl.RedirectDrives;
            ChkAudio.IsChecked = tpl.RedirectAudio;
            ChkClipboard.IsChecked = tpl.RedirectClipboard;

            // The SSH or RDP branch follows the template's protocol, not the asset's, so an RDP
            // template picked for an SSH asset writes only the gateway box.
            if (tpl.Protocol.Equals(ProtocolKeys.Ssh, StringComparison.OrdinalIgnoreCase))
            {
                TxtSshPort.Text     = tpl.Port.ToString();
                TxtSshUsername.Text = tpl.Username;
                TxtSshKeyPath.Text  = tpl.SshKeyPath;
                TxtSshWidth.Text    = tpl.SshWindowWidth.ToString();
                TxtSshHeight.Text   = tpl.SshWindowHeight.ToString();
            }
            else
            {
                TxtRdpGateway.Text = tpl.RdpGateway;
            }
            
            // 模板切换后更新优先级预览
            UpdateEffectiveParamsPreview();
        }
    }

    /// <summary>
    /// Preset tags write fixed sizes, e.g. tag 2k gives 2560 × 1440; other tags keep the typed
    /// values.
    /// </summary>
    private void CmbResolutionMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Items without a string Tag do nothing, and the preview is not refreshed for them.
        if ((CmbResolutionMode.SelectedItem as ComboBoxItem)?.Tag is string mode)
        {
            switch (mode)
            {
                case "1080p": TxtWidth.Text = "1920"; TxtHeight.Text = "1080"; break;
                case "2k":    TxtWidth.Text = "2560"; TxtHeight.Text = "1440"; break;
                case "4k":    TxtWidth.Text = "3840"; TxtHeight.Text = "2160"; break;
                default: break; // custom/fit stay as typed
            }
            
            // 模式切换后更新优先级预览
            UpdateEffectiveParamsPreview();
        }
    }

    /// <summary>
    /// The title and filter come from resources; the filter text must follow the OpenFileDialog
    /// description|pattern format.
    /// </summary>
    private void BtnBrowseSshKey_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = L10n["Dlg_BrowseKey"],
            Filter = L10n["Drawer_KeyFilter"],
        };
        // Only a confirmed dialog changes the key path; cancelling keeps the existing text.
        if (dialog.ShowDialog() == true)
            TxtSshKeyPath.Text = dialog.FileName;
    }

    /// <summary>
    /// In template mode there is no asset, so the click only hides the drawer and raises neither
    /// Applied nor Closed.
    /// </summary>
    private void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        if (_currentAsset is not null)
        {
            // Gather updated values
            var resW = int.TryParse(TxtWidth.Text, out var w) ? w : 1920;
            // Unparsable size text falls back to 1920 × 1080, and an unreadable depth Tag falls
            // back to ProtocolKeys.DefaultColorDepth.
            var resH = int.TryParse(TxtHeight.Text, out var h) ? h : 1080;
            var colorDepth = ProtocolKeys.DefaultColorDepth;
            if (CmbColorDepth.SelectedItem is ComboBoxItem cdItem &&
                int.TryParse(cdItem.Tag?.ToString(), out var cd))
                colorDepth = cd;

            // SSH-only fields are taken from the boxes only for SSH assets; other protocols keep
            // their stored values.
            var isSsh = _currentAsset.Protocol.Equals(ProtocolKeys.Ssh, StringComparison.OrdinalIgnoreCase);

            // Width and height are stored unless the fit mode is kept, falling back to 1920 × 1080;
            // on the next bind of this asset, the drawer selects custom mode and the preview
            // labels them as asset values. In fit mode they stay unset, so the template's or the
            // top bar's size applies.
            var isFit = (CmbResolutionMode.SelectedItem as ComboBoxItem)?.Tag as string == "fit";
            // Depth and redirects that the asset did not have stay unset while they equal the
            // inherited values, so later template changes still reach them.
            static T? OwnOrInherited<T>(T? own, T value, T inherited) where T : struct
                => own is null && value.Equals(inherited) ? null : value;
            // The with expression copies the asset and replaces just these members. If the asset
            // has no depth, the template's is 24 and the combo shows 24, RdpColorDepth stays null;
            // choosing 16 stores 16; an asset that already stored 16 keeps whatever the combo
            // shows, even 24. Port keeps its old value when the box does not parse.
            var updated = _currentAsset with
            {
                TemplateId = _currentTemplate?.Id,
                RdpWidth = isFit ? null : resW,
                RdpHeight = isFit ? null : resH,
                RdpColorDepth = OwnOrInherited(_currentAsset.RdpColorDepth, colorDepth, _currentTemplate?.RdpColorDepth ?? ProtocolKeys.DefaultColorDepth),
                // SSH 窗口分辨率：null = 继承模板
                SshWindowWidth  = isSsh ? ParsePositiveInt(TxtSshWidth.Text)  : _currentAsset.SshWindowWidth,
                SshWindowHeight = isSsh ? ParsePositiveInt(TxtSshHeight.Text) : _currentAsset.SshWindowHeight,
                RedirectDrives = OwnOrInherited(_currentAsset.RedirectDrives, ChkDriveMap.IsChecked ?? false, _currentTemplate?.RedirectDrives ?? false),
                RedirectAudio = OwnOrInherited(_currentAsset.RedirectAudio, ChkAudio.IsChecked ?? true, _currentTemplate?.RedirectAudio ?? true),
                RedirectClipboard = OwnOrInherited(_currentAsset.RedirectClipboard, ChkClipboard.IsChecked ?? true, _currentTemplate?.RedirectClipboard ?? true),
                SshKeyPath = isSsh ? TxtSshKeyPath.Text : _currentAsset.SshKeyPath,
                Port = isSsh && int.TryParse(TxtSshPort.Text, out var p) ? p : _currentAsset.Port,
                Username = isSsh ? TxtSshUsername.Text : _currentAsset.Username,
            };

            // Keeping the copy lets the preview and a later Apply see the saved values without a
            // rebind.
            _currentAsset = updated;
            Applied?.Invoke(updated);
        }
        // The drawer hides after the click whether or not an asset was bound.
        Visibility = Visibility.Collapsed;
    }

    // 返回正整数；0 或解析失败返回 null（保持继承）
    private static int? ParsePositiveInt(string text)
        => int.TryParse(text.Trim(), out var v) && v > 0 ? v : null;

    // 快捷按钮：按当前主显示器分辨率计算档位
    private void BtnSshWindowPreset_Click(object sender, RoutedEventArgs e)
    {
        // Buttons need a string Tag naming the split; anything else is ignored.
        if (sender is not Button btn || btn.Tag is not string tag) return;

        // PrimaryScreenWidth and PrimaryScreenHeight are in device-independent units, and the
        // casts truncate them to whole numbers.
        var screenWidth = (int)SystemParameters.PrimaryScreenWidth;
        var screenHeight = (int)SystemParameters.PrimaryScreenHeight;

        // Integer division gives, on a 1920 × 1080 screen: quarter 960 × 540, sixth 640 × 540,
        // ninth 640 × 360, splith 960 × 1080, and any other tag 1920 × 540.
        var (w, h) = tag switch
        {
            "quarter" => (screenWidth / 2, screenHeight / 2),
            "sixth"   => (screenWidth / 3, screenHeight / 2),
            "ninth"   => (screenWidth / 3, screenHeight / 3),
            "splith"  => (screenWidth / 2, screenHeight),
            _         => (screenWidth, screenHeight / 2),   // "splitv"
        };

        TxtSshWidth.Text  = w.ToString();
        TxtSshHeight.Text = h.ToString();
    }

    /// <summary>
    /// Builds a brand-new template from the current controls in either mode; each click gets a new
    /// Guid, so repeated clicks produce separate templates, and the drawer stays open.
    /// </summary>
    private void BtnSaveAsTemplate_Click(object sender, RoutedEventArgs e)
    {
        var resW = int.TryParse(TxtWidth.Text, out var w) ? w : 1920;
        var resH = int.TryParse(TxtHeight.Text, out var h) ? h : 1080;
        var colorDepth = ProtocolKeys.DefaultColorDepth;
        if (CmbColorDepth.SelectedItem is ComboBoxItem cdItem &&
            int.TryParse(cdItem.Tag?.ToString(), out var cd))
            colorDepth = cd;

        // Protocol, port and username come from the asset when one is bound; in template mode they
        // fall back to RDP, ProtocolKeys.RdpDefaultPort and an empty username rather than the
        // edited template's values.
        var template = new ConnectionTemplate
        {
            Id = Guid.NewGuid(),
            Name = _currentAsset is not null
                ? L10n.Format("Drawer_TemplateNameSuffix", _currentAsset.Name)
                : L10n["Drawer_NewTemplate"],
            Protocol = _currentAsset?.Protocol ?? ProtocolKeys.Rdp,
            Port = _currentAsset?.Port ?? ProtocolKeys.RdpDefaultPort,
            Username = _currentAsset?.Username ?? string.Empty,
            RdpWidth = resW,
            RdpHeight = resH,
            RdpColorDepth = colorDepth,
            RdpGateway = TxtRdpGateway.Text,
            // SSH 模板窗口分辨率始终存储（用作默认值）；RDP 模板忽略此字段
            SshWindowWidth  = ParsePositiveInt(TxtSshWidth.Text)  ?? SshWindow.DefaultWidth,
            SshWindowHeight = ParsePositiveInt(TxtSshHeight.Text) ?? SshWindow.DefaultHeight,
            RedirectDrives = ChkDriveMap.IsChecked ?? false,
            RedirectAudio = ChkAudio.IsChecked ?? true,
            RedirectClipboard = ChkClipboard.IsChecked ?? true,
            SshKeyPath = TxtSshKeyPath.Text,
        };

        // Listeners receive the template before the confirmation box appears, and the box blocks
        // until it is dismissed.
        TemplateSaved?.Invoke(template);
        MessageBox.Show(L10n["Drawer_TemplateSaved"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Closing hides the drawer without applying anything; the controls keep their values until the
    /// next Bind call.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Visibility = Visibility.Collapsed;
        Closed?.Invoke();
    }
    
    // ========== 优先级预览 - 事件处理 ==========
    
    private void TxtResolution_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Width or height edits refresh the preview on every text change.
        UpdateEffectiveParamsPreview();
    }
    
    private void CmbColorDepth_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any depth change re-derives all six preview rows, not just the depth row.
        UpdateEffectiveParamsPreview();
    }
    
    private void ChkRedirect_Changed(object sender, RoutedEventArgs e)
    {
        // Any redirect check box change likewise recomputes every row of the preview.
        UpdateEffectiveParamsPreview();
    }
    
    private void TxtRdpGateway_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Gateway edits can flip the gateway row between Fallback and a named source as the text
        // becomes blank or non-blank.
        UpdateEffectiveParamsPreview();
    }
}
