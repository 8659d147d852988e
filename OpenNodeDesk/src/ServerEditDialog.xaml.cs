/*
 * Window that collects one server's connection details and hands them back to the caller. The
 * constructor fills the template, group and jump-host lists and, when an existing asset is passed,
 * copies its fields into the controls before syncing the protocol-dependent panels. Changing the
 * protocol shows or hides the SSH and RDP sections and can swap in that protocol's default port.
 * Save checks the host and port and then builds a fresh asset from the controls. After a
 * successful save the caller reads Asset, plus the password, key passphrase and remember flag,
 * which are exposed separately; the passphrase is never copied into Asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;

namespace OpenNodeDesk;

/// <summary>资产编辑对话框，返回用户输入的服务器信息。</summary>
public partial class ServerEditDialog : Window
{
    /// <summary>
    /// Shortcut to the shared localization instance; every user-facing string below is looked up
    /// through it by key.
    /// </summary>
    private static LocalizationManager L10n => LocalizationManager.Instance;

    /// <summary>编辑后的资产。</summary>
    public ServerAsset? Asset { get; private set; }

    /// <summary>对话框中输入的密码（明文）。</summary>
    public string PasswordInput => TxtPassword.Password;

    /// <summary>SSH 密钥口令（可选，明文）。</summary>
    public string KeyPassphraseInput => TxtKeyPassphrase.Password;

    /// <summary>用户是否选择记住密码。</summary>
    public bool RememberPassword => ChkRememberPassword.IsChecked == true;

    /// <summary>
    /// Keys into the localization tables for the dialog's texts; note that ResBtnOk maps to the
    /// Btn_Save key.
    /// </summary>
    public const string ResDlgTitle = "Dlg_Title";
    public const string ResDlgHeader = "Dlg_Header";
    public const string ResFldName = "Fld_Name";
    public const string ResFldGroup = "Fld_Group";
    public const string ResFldHost = "Fld_Host";
    public const string ResFldPort = "Fld_Port";
    public const string ResFldProtocol = "Fld_Protocol";
    public const string ResFldTemplate = "Fld_Template";
    public const string ResFldUsername = "Fld_Username";
    public const string ResFldPassword = "Fld_Password";
    public const string ResFldRememberPassword = "Fld_RememberPassword";
    public const string ResFldKeyPath = "Fld_KeyPath";
    public const string ResFldPassphrase = "Fld_Passphrase";
    public const string ResFldJumpHost = "Fld_JumpHost";
    public const string ResFldOwner = "Fld_Owner";
    public const string ResFldExpiresOn = "Fld_ExpiresOn";
    public const string ResFldNote1 = "Fld_Note1";
    public const string ResFldNote2 = "Fld_Note2";
    public const string ResFldNote3 = "Fld_Note3";
    public const string ResFldNote4 = "Fld_Note4";
    public const string ResRdpRedirect = "Dlg_RdpRedirect";
    public const string ResDriveMap = "Dlg_DriveMap";
    public const string ResAudio = "Dlg_Audio";
    public const string ResClipboard = "Dlg_Clipboard";
    public const string ResBtnBrowse = "Btn_Browse";
    public const string ResBtnOk = "Btn_Save";
    public const string ResBtnCancel = "Btn_Cancel";

    /// <summary>
    /// Every argument is optional: a null existing asset means a new one is being created, and null
    /// lists simply leave those combo boxes with only their built-in entries.
    /// </summary>
    public ServerEditDialog(
        ServerAsset? existing = null,
        IEnumerable<string>? groups = null,
        bool defaultRememberPassword = false,
        IEnumerable<ServerAsset>? jumpCandidates = null,
        IEnumerable<ConnectionTemplate>? templates = null)
    {
        InitializeComponent();

        ChkRememberPassword.IsChecked = defaultRememberPassword;

        var templateList = templates?.ToList() ?? new List<ConnectionTemplate>();
        // The first entry has a null Tag, so choosing it makes the later cast to Guid? yield null
        // and clears TemplateId on save.
        CmbTemplate.Items.Add(new ComboBoxItem
        {
            Content = L10n["Fld_TemplateNone"],
            Tag = null
        });
        foreach (var t in templateList)
        {
            CmbTemplate.Items.Add(new ComboBoxItem
            {
                Content = t.GetDisplaySummary(),
                Tag = t.Id
            });
        }

        // Start on the "none" entry and then look for the asset's template by Guid; if that
        // template is no longer in the list, the selection stays on "none" and saving drops the
        // link.
        CmbTemplate.SelectedIndex = 0;
        if (existing?.TemplateId is { } tplId)
        {
            foreach (var item in CmbTemplate.Items)
            {
                if (item is ComboBoxItem cbi && cbi.Tag is Guid gid && gid == tplId)
                {
                    CmbTemplate.SelectedItem = cbi;
                    break;
                }
            }
        }

        if (groups != null)
        {
            // Blank group names are skipped and duplicates removed with the default,
            // case-sensitive comparison, so "Prod" and "prod" both appear.
            foreach (var g in groups.Where(g => !string.IsNullOrWhiteSpace(g)).Distinct())
                CmbGroup.Items.Add(g);
        }

        CmbJumpHost.Items.Add(new ComboBoxItem { Content = L10n["Fld_JumpHostNone"], Tag = null });
        if (jumpCandidates != null)
        {
            foreach (var a in jumpCandidates)
            {
                // The asset being edited is left out, so it cannot be chosen as its own jump host.
                if (existing != null && a.Id == existing.Id)
                    continue;
                CmbJumpHost.Items.Add(new ComboBoxItem
                {
                    Content = $"{a.Name} ({a.Host}:{a.Port})",
                    Tag = a.Id
                });
            }
        }

        CmbJumpHost.SelectedIndex = 0;
        // As with templates, a jump host that is missing from the candidates leaves "none"
        // selected, and saving then clears JumpAssetId.
        if (existing?.JumpAssetId is { } jumpId)
        {
            foreach (var item in CmbJumpHost.Items)
            {
                if (item is ComboBoxItem cbi && cbi.Tag is Guid gid && gid == jumpId)
                {
                    CmbJumpHost.SelectedItem = cbi;
                    break;
                }
            }
        }

        if (existing != null)
        {
            // Asset keeps the caller's object only until save, where a copy replaces it.
            Asset = existing;
            TxtName.Text = existing.Name;
            CmbGroup.Text = existing.Group;
            TxtHost.Text = existing.Host;
            TxtPort.Text = existing.Port.ToString();
            // Protocols are matched against the item's displayed text, ignoring case; if nothing
            // matches, the selection set in XAML is left in place.
            for (int i = 0; i < CmbProtocol.Items.Count; i++)
            {
                if (CmbProtocol.Items[i] is ComboBoxItem cbi
                    && cbi.Content?.ToString()?.Equals(existing.Protocol, StringComparison.OrdinalIgnoreCase) == true)
                {
                    CmbProtocol.SelectedIndex = i;
                    break;
                }
            }

            TxtUsername.Text = existing.Username;
            TxtPassword.Password = existing.Password ?? "";
            TxtSshKeyPath.Text = existing.SshKeyPath ?? "";
            TxtOwner.Text = existing.Owner;
            if (existing.ExpiresOn is { } exp)
                DpExpiresOn.SelectedDate = exp.ToDateTime(TimeOnly.MinValue);
            TxtNote1.Text = existing.CustomNote1;
            TxtNote2.Text = existing.CustomNote2;
            TxtNote3.Text = existing.CustomNote3;
            TxtNote4.Text = existing.CustomNote4;
            // A missing setting shows drives as off and audio and clipboard as on, the same
            // defaults the save step applies through its != false checks.
            ChkRedirectDrives.IsChecked = existing.RedirectDrives ?? false;
            ChkRedirectAudio.IsChecked = existing.RedirectAudio ?? true;
            ChkRedirectClipboard.IsChecked = existing.RedirectClipboard ?? true;
        }
        else
        {
            Asset = new ServerAsset();
        }

        // Runs the handler once by hand so the panels and port match the loaded protocol; the null
        // event args are never read.
        CmbProtocol_SelectionChanged(this, null!);
    }

    private void CmbProtocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler can fire while InitializeComponent is still building the window, before
        // these named fields are assigned.
        if (PanelServerSshFields == null || TxtPort == null)
            return;
        // With no protocol selected, the dialog behaves as if RDP were chosen.
        var selKey = (CmbProtocol.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? ProtocolKeys.Rdp;
        var isSsh = selKey.Equals(ProtocolKeys.Ssh, StringComparison.OrdinalIgnoreCase);
        var isVnc = selKey.Equals(ProtocolKeys.Vnc, StringComparison.OrdinalIgnoreCase);

        PanelServerSshFields.Visibility = isSsh ? Visibility.Visible : Visibility.Collapsed;
        // The RDP redirect options appear for any protocol that is neither SSH nor VNC.
        PanelRdpRedirect.Visibility = isSsh || isVnc ? Visibility.Collapsed : Visibility.Visible;

        // The port is replaced only when it is empty or equals one of the three defaults, so
        // switching protocol moves between defaults while a custom port such as 2222 stays as
        // typed.
        var p = TxtPort.Text.Trim();
        if (p.Length == 0 || p == ProtocolKeys.RdpDefaultPort.ToString() || p == ProtocolKeys.SshDefaultPort.ToString() || p == ProtocolKeys.VncDefaultPort.ToString())
            TxtPort.Text = isSsh ? ProtocolKeys.SshDefaultPort.ToString() : isVnc ? ProtocolKeys.VncDefaultPort.ToString() : ProtocolKeys.RdpDefaultPort.ToString();
    }

    private void BtnBrowseKey_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = L10n["Dlg_BrowseKey"],
            Filter = L10n["Dlg_AllFilesFilter"],
        };
        // The path is taken only when a file was actually picked; cancelling keeps the old text.
        if (dlg.ShowDialog() == true)
            TxtSshKeyPath.Text = dlg.FileName;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // A host is the only required text field; the name falls back to it later.
        if (string.IsNullOrWhiteSpace(TxtHost.Text))
        {
            MessageBox.Show(L10n["Msg_HostRequired"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtHost.Focus();
            return;
        }

        // Input is trimmed before parsing, so " 22 " is accepted, while "abc", "0" or "70000" are
        // rejected and focus returns to the port box.
        if (!int.TryParse(TxtPort.Text.Trim(), out var port) || port is <= 0 or > 65535)
        {
            MessageBox.Show(L10n["Msg_PortInvalid"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtPort.Focus();
            return;
        }

        // The picker's time of day is dropped; only the calendar date is stored.
        DateOnly? expires = null;
        if (DpExpiresOn.SelectedDate is { } ed)
            expires = DateOnly.FromDateTime(ed);

        var protocol = (CmbProtocol.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? ProtocolKeys.Rdp;

        // The with expression copies the previous asset and overrides only the fields listed, so
        // any other properties carry over. An empty name becomes the trimmed host, an empty
        // password is stored as null, and an indeterminate checkbox counts as on for audio and
        // clipboard but off for drives.
        Asset = (Asset ?? new ServerAsset()) with
        {
            Name = string.IsNullOrWhiteSpace(TxtName.Text) ? TxtHost.Text.Trim() : TxtName.Text.Trim(),
            Group = CmbGroup.Text.Trim(),
            Host = TxtHost.Text.Trim(),
            Port = port,
            Protocol = protocol,
            Username = TxtUsername.Text.Trim(),
            SshKeyPath = TxtSshKeyPath.Text.Trim(),
            Owner = TxtOwner.Text.Trim(),
            ExpiresOn = expires,
            // A map of its own, so the note values below do not write into the existing asset's.
            CustomNotes = new(Asset?.CustomNotes ?? new(), StringComparer.OrdinalIgnoreCase),
            CustomNote1 = TxtNote1.Text.Trim(),
            CustomNote2 = TxtNote2.Text.Trim(),
            CustomNote3 = TxtNote3.Text.Trim(),
            CustomNote4 = TxtNote4.Text.Trim(),
            RedirectDrives = ChkRedirectDrives.IsChecked == true,
            RedirectAudio = ChkRedirectAudio.IsChecked != false,
            RedirectClipboard = ChkRedirectClipboard.IsChecked != false,
            JumpAssetId = (CmbJumpHost.SelectedItem as ComboBoxItem)?.Tag as Guid?,
            TemplateId = (CmbTemplate.SelectedItem as ComboBoxItem)?.Tag as Guid?,
            Password = string.IsNullOrEmpty(TxtPassword.Password) ? null : TxtPassword.Password
        };

        // This is the only path that sets DialogResult to true, so the caller should use Asset
        // only when ShowDialog returns true.
        DialogResult = true;
        Close();
    }
}
