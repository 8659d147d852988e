using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace OpenNodeDesk.Services;

/// <summary>
/// Switches between the light and dark brush sets. Each brush is replaced in the application
/// resources rather than changed in place, so every DynamicResource user picks up the new one.
/// The choice is not persisted: the program always starts light.
/// </summary>
public sealed class ThemeManager
{
    private static ThemeManager? _instance;

    public static ThemeManager Instance => _instance ??= new ThemeManager();

    // Must equal the initial values in App.xaml.
    private static readonly Dictionary<string, string> LightBrushes = new()
    {
        ["WindowBackground"] = "#F6F8FA",
        ["SurfaceBackground"] = "#FFFFFF",
        ["SelectedBackground"] = "#DDF4FF",
        ["Primary"] = "#0969DA",
        ["AppForeground"] = "#1F2328",
        ["MutedForeground"] = "#656D76",
        ["BorderBrush"] = "#D0D7DE",
        ["Success"] = "#1A7F37",
        ["Danger"] = "#CF222E",
        ["Warning"] = "#9A6700",
    };

    private static readonly Dictionary<string, string> DarkBrushes = new()
    {
        ["WindowBackground"] = "#0D1117",
        ["SurfaceBackground"] = "#161B22",
        ["SelectedBackground"] = "#1F3A5F",
        ["Primary"] = "#2F81F7",
        ["AppForeground"] = "#E6EDF3",
        ["MutedForeground"] = "#8D96A0",
        ["BorderBrush"] = "#30363D",
        ["Success"] = "#3FB950",
        ["Danger"] = "#F85149",
        ["Warning"] = "#D29922",
    };

    private ThemeManager() { }

    public bool IsDark { get; private set; }

    /// <summary>Raised after the brushes are swapped, so code that reads IsDark can refresh.</summary>
    public event EventHandler? ThemeChanged;

    public void ToggleTheme()
    {
        IsDark = !IsDark;
        var resources = Application.Current.Resources;
        foreach (var (key, hex) in IsDark ? DarkBrushes : LightBrushes)
        {
            resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }
}
