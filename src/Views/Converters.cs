using System.Globalization;

namespace BrideZa.Views;

/// <summary>
/// bool → !bool, both ways.
/// </summary>
public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
}

/// <summary>
/// bool → bool, both ways.
/// </summary>
public class BoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b && b;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b && b;
}

/// <summary>
/// A hex colour string such as "#FF0000" ↔ Color.
/// </summary>
public class StringToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string hex && hex != "" ? Color.FromArgb(hex) : Colors.Transparent;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => (value as Color)?.ToArgbHex();
}

/// <summary>
/// Color → its hex string.
/// </summary>
public class ColorToString : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as Color)?.ToArgbHex();

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string hex && hex != "" ? Color.FromArgb(hex) : null;
}

/// <summary>
/// A latitude (double) ↔ its text in an Entry; text that is not a number leaves the value as it was.
/// </summary>
public class LatConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => System.Convert.ToString(value, culture);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        double.TryParse(value as string, NumberStyles.Float, culture, out var degrees) ? degrees : Binding.DoNothing;
}

/// <summary>
/// A longitude (double) ↔ its text in an Entry; text that is not a number leaves the value as it was.
/// </summary>
public class LngConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => System.Convert.ToString(value, culture);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        double.TryParse(value as string, NumberStyles.Float, culture, out var degrees) ? degrees : Binding.DoNothing;
}
