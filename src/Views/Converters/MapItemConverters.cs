using System.Globalization;

namespace BrideZa.ViewModels
{
    /// <summary>
    /// Map S3 key to its preview image: the preview is saved under LocalApplicationData as the
    /// parameter (a prefix such as "LargePreview_") followed by the key. No file, no image.
    /// </summary>
    public class ImageLoadConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not string key || string.IsNullOrEmpty(key))
                return null;

            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), $"{parameter}{key}");
            return File.Exists(path) ? ImageSource.FromFile(path) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// True for a date within the last 7 days: a map first listed that recently shows as "New".
    /// </summary>
    public class DateToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is DateTime date && date > DateTime.Now.AddDays(-7);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// An expander's state as a bool, both ways.
    /// </summary>
    public class ExpanderBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool expanded && expanded;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool expanded && expanded;
        }
    }
}
