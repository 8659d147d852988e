/*
 * Asks the user whether to skip or overwrite one import conflict, described by an ipPort and the
 * existing and imported names. Each button stores its choice in Action and closes with
 * DialogResult true. ApplyToAll reads the checkbox, so the caller can reuse the choice for the
 * conflicts that follow.
 */
using System.Windows;
using OpenNodeDesk.Services;

namespace OpenNodeDesk;

/// <summary>
/// 导入冲突决策对话框。
/// </summary>
public partial class ImportConflictDialog
{
    /// <summary>
    /// Resource keys for the dialog's texts; ResHint is a format string.
    /// </summary>
    public const string ResTitle = "Dlg_ImportConflictTitle";
    public const string ResHint = "Dlg_ImportConflictHint";
    public const string ResApplyAll = "Dlg_ImportConflictApplyAll";
    public const string ResSkip = "Btn_Skip";
    public const string ResOverwrite = "Btn_Overwrite";
}

/// <summary>导入冲突人工决策选项。</summary>
public enum ImportConflictAction
{
    Skip,
    Overwrite
}

public partial class ImportConflictDialog : Window
{
    /// <summary>人工选择结果。</summary>
    public ImportConflictAction Action { get; private set; } = ImportConflictAction.Skip;

    /// <summary>是否对后续全部冲突沿用本次选择。</summary>
    public bool ApplyToAll => ChkApplyAll.IsChecked == true;

    public ImportConflictDialog(string ipPort, string existingName, string importedName)
    {
        InitializeComponent();
        // The hint format takes three arguments in this order: ipPort, existing name, imported
        // name.
        TxtHint.Text = LocalizationManager.Instance.Format(ResHint, ipPort, existingName, importedName);
    }

    private void BtnSkip_Click(object sender, RoutedEventArgs e)
    {
        Action = ImportConflictAction.Skip;
        DialogResult = true;
    }

    private void BtnOverwrite_Click(object sender, RoutedEventArgs e)
    {
        Action = ImportConflictAction.Overwrite;
        DialogResult = true;
    }
}
