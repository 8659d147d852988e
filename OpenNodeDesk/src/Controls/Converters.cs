/*
 * Two WPF value converters for bindings. The first turns a boolean into a tab background: a
 * translucent fixed-colour brush when true, otherwise the application's "SurfaceBackground"
 * resource. The second turns a resource key string into the brush stored under that key, and falls
 * back to gray.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace OpenNodeDesk.Controls;

public class TabBgConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true matches, so false, null or a non-boolean value all get the surface
        // brush.
        if (value is true)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0969DA"))
            {
                Opacity = 0.15
            };
        }
        return (Brush)Application.Current.FindResource("SurfaceBackground");
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public class BrushConverterProxy : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-string value falls back to the "Warning" key.
        var brushKey = value as string ?? "Warning";
        // FindResource throws when the key is missing, so the catch and the null fallback together
        // always yield a brush.
        try
        {
            return Application.Current.FindResource(brushKey) ?? Brushes.Gray;
        }
        catch
        {
            return Brushes.Gray;
        }
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
