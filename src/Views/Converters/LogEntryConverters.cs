using System.Globalization;
using BrideZa.Models;

namespace BrideZa.ViewModels
{
    /// <summary>
    /// True when the log entry has a position (both Lat and Lng).
    /// </summary>
    public class LogLocationExists : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is LogEntry log && log.Lat != null && log.Lng != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// True when one of the log entry's catches is a set.
    /// </summary>
    public class LogSetsExists : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is LogEntry log && log.Catches != null && log.Catches.Any(c => c.Type == "Set");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// True when one of the log entry's catches is a delivery.
    /// </summary>
    public class LogDeliveryExists : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is LogEntry log && log.Catches != null && log.Catches.Any(c => c.Type == "Delivery");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
