using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OpenNodeDesk.Services;
using VirtualTerminal;
using VirtualTerminal.Cursors;

namespace OpenNodeDesk.Controls;

/// <summary>
/// A terminal filling the view under a thin bar with the connection status and an SFTP button.
/// The font size and colour scheme are taken from SetDefaults when the view is created.
/// </summary>
public sealed class SshTerminalView : DockPanel
{
    // Background and foreground per scheme index: 0 dark, 1 green, 2 light. The backgrounds match
    // the preview swatch in SettingsView.
    private static readonly (string Background, string Foreground)[] Schemes =
    {
        ("#1E1E1E", "#D4D4D4"),
        ("#0B1F0B", "#7CFC7C"),
        ("#F7F7F7", "#1E1E1E"),
    };

    private static double _defaultFontSize = 13;
    private static int _defaultScheme;

    private readonly TextBlock _statusText;

    private static LocalizationManager L10n => LocalizationManager.Instance;

    public TerminalControl Terminal { get; }

    public event Action? SftpRequested;

    /// <summary>Applies to views created afterwards; open terminals keep their look.</summary>
    public static void SetDefaults(double fontSize, int schemeIndex)
    {
        _defaultFontSize = fontSize;
        _defaultScheme = schemeIndex;
    }

    public SshTerminalView()
    {
        var bar = new DockPanel
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2D2D30")),
            LastChildFill = true
        };
        var sftpButton = new Button
        {
            Content = L10n["Sftp_Title"],
            Padding = new Thickness(8, 0, 8, 0),
            Margin = new Thickness(4, 2, 4, 2)
        };
        sftpButton.Click += (_, _) => SftpRequested?.Invoke();
        DockPanel.SetDock(sftpButton, Dock.Right);
        bar.Children.Add(sftpButton);
        _statusText = new TextBlock
        {
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCCCCC")),
            FontSize = 12,
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        bar.Children.Add(_statusText);
        DockPanel.SetDock(bar, Dock.Top);
        Children.Add(bar);

        // An index outside the table falls back to the dark scheme.
        var scheme = _defaultScheme >= 0 && _defaultScheme < Schemes.Length ? Schemes[_defaultScheme] : Schemes[0];
        Terminal = new TerminalControl
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = _defaultFontSize,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(scheme.Background)),
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(scheme.Foreground))
        };
        // The default cursor is a white bar, unseen on the light scheme; this one is drawn in
        // contrast to the background.
        if (scheme == Schemes[2])
        {
            Terminal.CursorRenderer = new AnimatedTerminalCursorRenderer();
        }
        // The last child fills the rest of the view.
        Children.Add(Terminal);
    }

    public void SetStatus(string text) => _statusText.Text = text;

    public void FocusTerminal() => Terminal.Focus();
}
