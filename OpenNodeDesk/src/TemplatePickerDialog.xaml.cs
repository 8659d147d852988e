/*
 * Lets the user pick one connection template, or none. The combo box holds a none entry tagged
 * null followed by one entry per template tagged with its Id, and the OK handler turns the chosen
 * entry's tag into SelectedTemplateId before closing with a true result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
namespace OpenNodeDesk;

/// <summary>
/// 模板选择器：从已有的连接模板中选择一个。
/// </summary>
public partial class TemplatePickerDialog : Window
{
    // L10n keys
    public const string ResDlgTitle = "Btn_BatchTemplate";
    public const string ResFldTemplate = "Fld_Template";
    public const string ResBtnOk = "Btn_Save";
    public const string ResBtnCancel = "Btn_Cancel";

    private static Services.LocalizationManager L10n => Services.LocalizationManager.Instance;

    /// <summary>用户选中的模板 ID，null 表示"无模板"。</summary>
    public Guid? SelectedTemplateId { get; private set; }

    public TemplatePickerDialog(IEnumerable<Models.ConnectionTemplate> templates)
    {
        InitializeComponent();
        CmbTemplates.Items.Add(new ComboBoxItem { Content = L10n["Fld_TemplateNone"], Tag = null });
        foreach (var t in templates)
        {
            CmbTemplates.Items.Add(new ComboBoxItem { Content = t.GetDisplaySummary(), Tag = t.Id });
        }
        // Preselects the none entry, so confirming without a change yields null.
        CmbTemplates.SelectedIndex = 0;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // The as Guid? cast turns the null tag into null and a boxed Guid into its value.
        SelectedTemplateId = (CmbTemplates.SelectedItem as ComboBoxItem)?.Tag as Guid?;
        DialogResult = true;
    }
}
