/*
 * Modal dialog that collects an SSH user name plus a password, a private key path, or both. The
 * caller reads the properties after `ShowDialog` returns true. A blank password or key path reads
 * as null. OK closes with true only when the user name is non-blank and at least one of the two is
 * set. The remember option is shown, and pre-checked, only when the caller offers it.
 */
using Microsoft.Win32;
using OpenNodeDesk.Services;
using System.Windows;

namespace OpenNodeDesk;

public partial class SshCredentialDialog : Window
{
    public const string ResCredTitle = "Cred_Title";
    public const string ResCredDialogHint = "Cred_DialogHint";
    public const string ResCredUsername = "Cred_UsernameLabel";
    public const string ResCredPassword = "Cred_PasswordLabel";
    public const string ResCredKeyPath = "Cred_KeyPathLabel";
    public const string ResCredConnect = "Cred_Connect";
    public const string ResBtnBrowse = "Btn_Browse";
    public const string ResBtnCancel = "Btn_Cancel";
    public const string ResCredRemember = "Cred_RememberLocal";

    private static LocalizationManager L10n => LocalizationManager.Instance;

    public string Username => TxtUsername.Text.Trim();
    /// <summary>
    /// Only an empty password becomes null; it is not trimmed, so a whitespace-only password counts
    /// as given.
    /// </summary>
    public string? Password => string.IsNullOrEmpty(TxtPassword.Password) ? null : TxtPassword.Password;
    /// <summary>
    /// Whitespace-only paths become null; any other path is trimmed.
    /// </summary>
    public string? PrivateKeyPath => string.IsNullOrWhiteSpace(TxtKeyPath.Text) ? null : TxtKeyPath.Text.Trim();
    public bool RememberPassword => ChkRemember.IsChecked == true;

    public SshCredentialDialog(string? defaultUsername = null, bool offerRememberPassword = false)
    {
        InitializeComponent();
        // Falls back to "root" when no usable default is passed.
        TxtUsername.Text = string.IsNullOrWhiteSpace(defaultUsername) ? "root" : defaultUsername;
        ChkRemember.Visibility = offerRememberPassword ? Visibility.Visible : Visibility.Collapsed;
        ChkRemember.IsChecked = offerRememberPassword;
        // Focus goes to the password because the user name is already filled.
        Loaded += (_, _) => TxtPassword.Focus();
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = L10n["Dlg_BrowseKey"], Filter = L10n["Dlg_AllFilesFilter"] };
        if (dialog.ShowDialog() == true)
            TxtKeyPath.Text = dialog.FileName;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Username))
        {
            MessageBox.Show(L10n["Msg_SshUserRequired"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtUsername.Focus();
            return;
        }

        // Either credential alone is enough; only both missing is rejected.
        if (Password is null && PrivateKeyPath is null)
        {
            MessageBox.Show(L10n["Msg_SshCredRequired"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtPassword.Focus();
            return;
        }

        DialogResult = true;
        Close();
    }
}
