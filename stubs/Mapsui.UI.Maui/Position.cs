// Stand-in for Mapsui.UI.Maui's Position and Distance and Mapsui.UI.Maui.Extensions: a place in
// degrees, its spherical mercator point and its display text, computed for real.
using System.Globalization;
using System.Text;
using Mapsui.Projections;

namespace Mapsui.UI.Maui
{
    public readonly record struct Position(double Latitude, double Longitude)
    {
        public MPoint ToMapsui()
        {
            return SphericalMercator.FromLonLat(Longitude, Latitude);
        }

        /// <summary>
        /// Format "latitude|longitude|N|S|E|W": in each part P is the hemisphere letter, a run of D
        /// the whole degrees, and M (.m) the minutes with as many decimals as there are m.
        /// </summary>
        public string ToString(string format)
        {
            var parts = format.Split('|');
            return FormatAngle(Latitude, parts[0], Latitude >= 0 ? parts[2] : parts[3])
                   + FormatAngle(Longitude, parts[1], Longitude >= 0 ? parts[4] : parts[5]);
        }

        private static string FormatAngle(double value, string format, string hemisphere)
        {
            var decimals = format.Count(c => c == 'm');
            var scale = (long)Math.Pow(10, decimals);
            var total = (long)Math.Round(Math.Abs(value) * 60 * scale);
            var degrees = total / (60 * scale);
            var minutes = (double)(total % (60 * scale)) / scale;

            var text = new StringBuilder();
            for (var i = 0; i < format.Length;)
            {
                var run = 1;
                while (i + run < format.Length && format[i + run] == format[i])
                    run++;
                switch (format[i])
                {
                    case 'P':
                        text.Append(hemisphere);
                        break;
                    case 'D':
                        text.Append(degrees.ToString(new string('0', run), CultureInfo.InvariantCulture));
                        break;
                    case 'M':
                        var minuteFormat = new string('0', run) + (decimals > 0 ? "." + new string('0', decimals) : "");
                        text.Append(minutes.ToString(minuteFormat, CultureInfo.InvariantCulture));
                        // The decimals were written with the minutes.
                        if (decimals > 0 && i + run < format.Length && format[i + run] == '.')
                            run += 1 + decimals;
                        break;
                    default:
                        text.Append(format, i, run);
                        break;
                }
                i += run;
            }
            return text.ToString();
        }
    }

    public readonly record struct Distance(double Meters)
    {
        public static Distance FromMeters(double meters)
        {
            return new Distance(meters);
        }
    }
}

namespace Mapsui.UI.Maui.Extensions
{
    public static class ZoomLevelExtensions
    {
        /// <summary>
        /// The map resolution (metres per pixel of a 256 pixel tile) at a web map zoom level.
        /// </summary>
        public static double ToMapsuiResolution(this double zoomLevel)
        {
            return 2 * Math.PI * 6378137 / 256 / Math.Pow(2, zoomLevel);
        }
    }
}
