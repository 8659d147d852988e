/*
 * Shows a dialog of checkboxes, one per optional export column, and on OK turns their states into
 * an ExportFieldSelection that the caller reads from SelectedFields once the dialog returns true.
 * The first partial part holds string keys into the localization resources. The second part is the
 * window logic, which only records the choices and exports nothing itself.
 */
using System.Windows;
using OpenNodeDesk.Services;

namespace OpenNodeDesk;

/// <summary>
/// 导出字段选择对话框的本地化资源 Key。
/// </summary>
public partial class ExportFieldsDialog
{
    /// <summary>
    /// Some constant names differ from their key values (ResBtnOk points at the Btn_Save key), so
    /// the key value, not the constant name, decides which text appears.
    /// </summary>
    public const string ResTitle = "Dlg_ExportFieldsTitle";
    public const string ResHint = "ExpFld_Hint";
    public const string ResGroup = "Col_Group";
    public const string ResName = "Insp_Name";
    public const string ResIpPort = "Col_IpPort";
    public const string ResUsername = "Col_Username";
    public const string ResPassword = "Cred_Password";
    public const string ResExpires = "Col_ExpiresOn";
    public const string ResOwner = "Col_Owner";
    public const string ResNote1 = "Col_Note1";
    public const string ResNote2 = "Col_Note2";
    public const string ResNote3 = "Col_Note3";
    public const string ResNote4 = "Col_Note4";
    public const string ResProtocol = "Col_Protocol";
    public const string ResPort = "Insp_Port";
    public const string ResSshKeyPath = "Col_SshKeyPath";
    public const string ResPasswordWarn = "ExpFld_PasswordWarn";
    public const string ResBtnOk = "Btn_Save";
    public const string ResBtnCancel = "Btn_Cancel";
}

/// <summary>
/// 导出字段选择对话框：让用户勾选可选字段（IP/账号/备注等），未勾选的字段导出時留空。
/// </summary>
public partial class ExportFieldsDialog : Window
{
    /// <summary>
    /// Replaced only when OK is pressed; after a cancel or a closed window the caller still sees
    /// the instance created here.
    /// </summary>
    public ExportFieldSelection SelectedFields { get; private set; } = new ExportFieldSelection();

    public ExportFieldsDialog()
    {
        InitializeComponent();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so comparing with true turns an unchecked or indeterminate
        // box into false.
        SelectedFields = new ExportFieldSelection
        {
            Group = ChkGroup.IsChecked == true,
            Name = ChkName.IsChecked == true,
            IpPort = ChkIpPort.IsChecked == true,
            Username = ChkUsername.IsChecked == true,
            Password = ChkPassword.IsChecked == true,
            Expires = ChkExpires.IsChecked == true,
            Owner = ChkOwner.IsChecked == true,
            Note1 = ChkNote1.IsChecked == true,
            Note2 = ChkNote2.IsChecked == true,
            Note3 = ChkNote3.IsChecked == true,
            Note4 = ChkNote4.IsChecked == true,
            Protocol = ChkProtocol.IsChecked == true,
            Port = ChkPort.IsChecked == true,
            SshKeyPath = ChkSshKeyPath.IsChecked == true
        };

        // Setting DialogResult to true is what makes ShowDialog return true, which tells the
        // caller that SelectedFields holds the user's choices.
        DialogResult = true;
        Close();
    }
}
