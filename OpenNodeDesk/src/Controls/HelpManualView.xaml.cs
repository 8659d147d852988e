/*
 * Builds a help page from localized resource keys by looking up two fixed labels and six
 * title/body pairs through the shared localization instance. The constructor fills everything once
 * and rebuilds it whenever the language changes.
 */
using System.Windows;
using System.Windows.Controls;
using OpenNodeDesk.Services;

namespace OpenNodeDesk.Controls;

/// <summary>
/// In-app help manual whose texts follow the current language.
/// </summary>
public partial class HelpManualView : UserControl
{
    public const string ResTitle = "Help_Title";

    /// <summary>
    /// Each pair holds resource keys rather than display text, and the array order is the on-screen
    /// order.
    /// </summary>
    private static readonly (string Title, string Body)[] Sections =
    [
        ("Help_SecVncUsage_Title", "Help_SecVncUsage_Body"),
        ("Help_SecVncFaq_Title", "Help_SecVncFaq_Body"),
        ("Help_SecRdp_Title", "Help_SecRdp_Body"),
        ("Help_SecRedirection_Title", "Help_SecRedirection_Body"),
        ("Help_SecSsh_Title", "Help_SecSsh_Body"),
        ("Help_SecGeneral_Title", "Help_SecGeneral_Body"),
    ];

    public HelpManualView()
    {
        // This call must come first because ApplyStaticTexts and BuildSections use TxtSubtitle,
        // TxtVncMoved and PanelSections, which it creates.
        InitializeComponent();
        LocalizationManager.Instance.LanguageChanged += (_, _) =>
        {
            ApplyStaticTexts();
            BuildSections();
        };
        ApplyStaticTexts();
        BuildSections();
    }

    private static LocalizationManager L10n => LocalizationManager.Instance;

    private void ApplyStaticTexts()
    {
        TxtSubtitle.Text = L10n["Help_Subtitle"];
        TxtVncMoved.Text = L10n["Help_VncMoved"];
    }

    private void BuildSections()
    {
        // Clearing first keeps a language change from appending a second set of twelve blocks.
        PanelSections.Children.Clear();
        foreach (var (titleKey, bodyKey) in Sections)
        {
            // FindResource throws if the Primary or AppForeground brush cannot be found from this
            // control.
            PanelSections.Children.Add(new TextBlock
            {
                Text = L10n[titleKey],
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)FindResource("Primary"),
                Margin = new Thickness(0, 16, 0, 6)
            });
            PanelSections.Children.Add(new TextBlock
            {
                Text = L10n[bodyKey],
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                LineHeight = 20,
                Foreground = (System.Windows.Media.Brush)FindResource("AppForeground")
            });
        }
    }
}
