/*
 * A dialog for creating or editing a connection template. The constructor copies an existing
 * template into the controls, then runs the protocol handler once so the settings panels and port
 * match the loaded protocol. Changing the protocol shows the RDP or SSH panel and swaps the port
 * only while it is blank or still a default. Saving validates the fields, builds `Result` from the
 * existing template or a new one, and closes the dialog with a true result. Cancelling leaves
 * `Result` null.
 */
using System.Windows;
using System.Windows.Controls;
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;

namespace OpenNodeDesk;

public partial class TemplateEditDialog : Window
{
    private static LocalizationManager L10n => LocalizationManager.Instance;
    /// <summary>
    /// Stays null until `BtnOk_Click` passes every check, so a caller should read it only after the
    /// dialog returned true.
    /// </summary>
    public ConnectionTemplate? Result { get; private set; }
    /// <summary>
    /// Kept so that properties this dialog never shows carry over through the `with` copy, and so
    /// SSH window sizes can fall back to their stored values.
    /// </summary>
    private readonly ConnectionTemplate? _existing;

    // ── 本地化资源键 ──
    public const string ResDlgTitle = "TmplEdit_DlgTitle";
    public const string ResDlgHeader = "TmplEdit_DlgHeader";
    public const string ResFldName = "Fld_Name";
    public const string ResFldProtocol = "Fld_Protocol";
    public const string ResFldPort = "Fld_Port";
    public const string ResFldUsername = "Fld_Username";
    public const string ResRdpSettings = "TmplMgmt_RdpSettings";
    public const string ResFldResolution = "TmplMgmt_Resolution";
    public const string ResFldColorDepth = "TmplMgmt_ColorDepth";
    public const string ResFldGateway = "TmplMgmt_Gateway";
    public const string ResRdpRedirect = "Dlg_RdpRedirect";
    public const string ResSshSettings = "TmplMgmt_SshSettings";
    public const string ResFldSshWindowSize = "Setting_SshWindowSize";
    public const string ResDriveMap = "Dlg_DriveMap";
    public const string ResAudio = "Dlg_Audio";
    public const string ResClipboard = "Dlg_Clipboard";
    public const string ResBtnOk = "Btn_Save";
    public const string ResBtnCancel = "Btn_Cancel";

    public TemplateEditDialog(ConnectionTemplate? existing = null)
    {
        InitializeComponent();
        _existing = existing;

        if (existing != null)
        {
            TxtName.Text = existing.Name;
            // Protocol items are matched by their displayed Content, ignoring case. If nothing
            // matches, the selection stays as the markup set it.
            for (int i = 0; i < CmbProtocol.Items.Count; i++)
            {
                if (CmbProtocol.Items[i] is ComboBoxItem item &&
                    item.Content?.ToString()?.Equals(existing.Protocol, StringComparison.OrdinalIgnoreCase) == true)
                {
                    CmbProtocol.SelectedIndex = i;
                    break;
                }
            }
            TxtPort.Text = existing.Port.ToString();
            TxtUsername.Text = existing.Username;
            TxtRdpWidth.Text = existing.RdpWidth.ToString();
            TxtRdpHeight.Text = existing.RdpHeight.ToString();
            // Color depth items are matched by Tag text against the number's text. For example, a
            // Tag of "32" matches an `RdpColorDepth` of 32.
            for (int i = 0; i < CmbColorDepth.Items.Count; i++)
            {
                if (CmbColorDepth.Items[i] is ComboBoxItem ci && ci.Tag?.ToString() == existing.RdpColorDepth.ToString())
                {
                    CmbColorDepth.SelectedIndex = i;
                    break;
                }
            }
            TxtRdpGateway.Text = existing.RdpGateway;
            TxtSshWindowWidth.Text = existing.SshWindowWidth.ToString();
            TxtSshWindowHeight.Text = existing.SshWindowHeight.ToString();
            ChkRedirectDrives.IsChecked = existing.RedirectDrives;
            ChkRedirectAudio.IsChecked = existing.RedirectAudio;
            ChkRedirectClipboard.IsChecked = existing.RedirectClipboard;
        }

        // The handler is called directly with null arguments because it never reads them. For a
        // new template with an empty port box, this call fills in the default port for the
        // selected protocol.
        CmbProtocol_SelectionChanged(this, null!);
    }

    private void CmbProtocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early if the named controls are not yet assigned, as happens when the event
        // fires while `InitializeComponent` is still building the tree.
        if (PanelRdpSettings == null || TxtPort == null) return;
        // With no selection, the protocol is treated as RDP.
        var proto = (CmbProtocol.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? ProtocolKeys.Rdp;
        bool isSsh = proto.Equals(ProtocolKeys.Ssh, StringComparison.OrdinalIgnoreCase);
        bool isVnc = proto.Equals(ProtocolKeys.Vnc, StringComparison.OrdinalIgnoreCase);

        // Any protocol other than SSH or VNC shows the RDP panel. VNC shows neither panel.
        PanelRdpSettings.Visibility = (!isSsh && !isVnc) ? Visibility.Visible : Visibility.Collapsed;
        PanelSshSettings.Visibility = isSsh ? Visibility.Visible : Visibility.Collapsed;

        var currentPort = TxtPort.Text.Trim();
        // A port the user typed survives a protocol switch. "2222" stays as it is. If the box
        // holds the RDP default and SSH is chosen, the box gets the SSH default.
        if (string.IsNullOrEmpty(currentPort) || currentPort == ProtocolKeys.RdpDefaultPort.ToString() ||
            currentPort == ProtocolKeys.SshDefaultPort.ToString() ||
            currentPort == ProtocolKeys.VncDefaultPort.ToString())
        {
            TxtPort.Text = isSsh ? ProtocolKeys.SshDefaultPort.ToString()
                      : isVnc ? ProtocolKeys.VncDefaultPort.ToString()
                      : ProtocolKeys.RdpDefaultPort.ToString();
        }
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtName.Text))
        {
            MessageBox.Show(L10n["TmplEdit_NameRequired"] ?? "请输入模板名称", L10n["TmplEdit_ValidationError"] ?? "验证错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtName.Focus();
            return;
        }

        // Port must parse as an integer from 1 to 65535. Text such as "80a" fails the parse.
        if (!int.TryParse(TxtPort.Text, out int port) || port < 1 || port > 65535)
        {
            MessageBox.Show(L10n["TmplEdit_InvalidPort"] ?? "端口号必须在 1-65535 之间", L10n["TmplEdit_ValidationError"] ?? "验证错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtPort.Focus();
            return;
        }

        // RDP width and height are checked whatever the protocol, so a template for another
        // protocol still needs valid values in these boxes.
        if (!int.TryParse(TxtRdpWidth.Text, out int rdpWidth) || rdpWidth < App.RdpMinWidth || rdpWidth > App.RdpMaxWidth)
        {
            MessageBox.Show(L10n["TmplEdit_InvalidWidth"] ?? "宽度必须在 640-7680 之间", L10n["TmplEdit_ValidationError"] ?? "验证错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtRdpWidth.Focus();
            return;
        }

        if (!int.TryParse(TxtRdpHeight.Text, out int rdpHeight) || rdpHeight < App.RdpMinHeight || rdpHeight > App.RdpMaxHeight)
        {
            MessageBox.Show(L10n["TmplEdit_InvalidHeight"] ?? "高度必须在 480-4320 之间", L10n["TmplEdit_ValidationError"] ?? "验证错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtRdpHeight.Focus();
            return;
        }

        var selectedDepthItem = CmbColorDepth.SelectedItem as ComboBoxItem;
        // Falls back to the default depth when no item is selected. `int.Parse` expects the Tag to
        // hold digits.
        string depthText = selectedDepthItem?.Tag?.ToString() ?? ProtocolKeys.DefaultColorDepth.ToString();
        int rdpColorDepth = int.Parse(depthText);

        var selectedProtItem = CmbProtocol.SelectedItem as ComboBoxItem;
        string protocol = selectedProtItem?.Content?.ToString() ?? ProtocolKeys.Rdp;

        // SSH 窗口大小验证
        int sshWidth = 0, sshHeight = 0;
        // SSH sizes are checked only while the SSH panel is visible. Otherwise both stay 0, and
        // that 0 selects the fallback below.
        if (PanelSshSettings.Visibility == Visibility.Visible)
        {
            if (!int.TryParse(TxtSshWindowWidth.Text, out sshWidth) || sshWidth < App.MinSshWindowWidth || sshWidth > App.RdpMaxWidth)
            {
                MessageBox.Show(L10n["TmplEdit_InvalidWidth"] ?? "宽度必须在 640-7680 之间",
                    L10n["TmplEdit_ValidationError"] ?? "验证错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtSshWindowWidth.Focus();
                return;
            }
            if (!int.TryParse(TxtSshWindowHeight.Text, out sshHeight) || sshHeight < App.MinSshWindowHeight || sshHeight > App.RdpMaxHeight)
            {
                MessageBox.Show(L10n["TmplEdit_InvalidHeight"] ?? "高度必须在 480-4320 之间",
                    L10n["TmplEdit_ValidationError"] ?? "验证错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtSshWindowHeight.Focus();
                return;
            }
        }

        // `with` copies the existing template, or a fresh one, and replaces only the listed
        // properties. A zero SSH size keeps the existing value, or `SshWindow`'s default for a new
        // template.
        Result = (_existing ?? new ConnectionTemplate()) with
        {
            Name = TxtName.Text.Trim(),
            Protocol = protocol,
            Port = port,
            Username = TxtUsername.Text.Trim(),
            RdpWidth = rdpWidth,
            RdpHeight = rdpHeight,
            RdpColorDepth = rdpColorDepth,
            RdpGateway = TxtRdpGateway.Text.Trim(),
            SshWindowWidth = sshWidth > 0 ? sshWidth : _existing?.SshWindowWidth ?? SshWindow.DefaultWidth,
            SshWindowHeight = sshHeight > 0 ? sshHeight : _existing?.SshWindowHeight ?? SshWindow.DefaultHeight,
            RedirectDrives = ChkRedirectDrives.IsChecked ?? false,
            RedirectAudio = ChkRedirectAudio.IsChecked ?? false,
            RedirectClipboard = ChkRedirectClipboard.IsChecked ?? false,
        };
        // Setting `DialogResult` closes the modal dialog, and `ShowDialog` returns true.
        DialogResult = true;
    }
}
