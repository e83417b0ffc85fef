// Stand-in for the Mapsui helpers the app calls: Mapsui.Extensions (stream to bytes),
// Mapsui.Projections (spherical mercator, computed for real), Mapsui.Nts (+ .Extensions: features
// from NetTopologySuite geometries) and Mapsui.Rendering.Skia (colour to SKColor, renderer slots).
using Mapsui.Styles;
using NetTopologySuite.Geometries;
using SkiaSharp;

namespace Mapsui.Extensions
{
    public static class StreamExtensions
    {
        public static byte[] ToBytes(this Stream input)
        {
            using var memoryStream = new MemoryStream();
            input.CopyTo(memoryStream);
            return memoryStream.ToArray();
        }
    }
}

namespace Mapsui.Projections
{
    /// <summary>
    /// EPSG:3857, on a sphere of radius 6378137 m.
    /// </summary>
    public static class SphericalMercator
    {
        private const double Radius = 6378137;
        private const double D2R = Math.PI / 180;

        public static MPoint FromLonLat(double lon, double lat)
        {
            return new MPoint(lon * D2R * Radius, Math.Log(Math.Tan(Math.PI / 4 + lat * D2R / 2)) * Radius);
        }

        public static MPoint ToLonLat(double x, double y)
        {
            return new MPoint(x / Radius / D2R, (2 * Math.Atan(Math.Exp(y / Radius)) - Math.PI / 2) / D2R);
        }
    }
}

namespace Mapsui.Nts
{
    public class GeometryFeature : IFeature
    {
        public GeometryFeature()
        {
        }

        public GeometryFeature(Geometry geometry)
        {
            Geometry = geometry;
        }

        public Geometry Geometry { get; set; }
        public ICollection<IStyle> Styles { get; } = new List<IStyle>();
    }
}

namespace Mapsui.Nts.Extensions
{
    public static class NtsExtensions
    {
        public static IEnumerable<GeometryFeature> ToFeatures(this IEnumerable<Geometry> geometries)
        {
            return geometries.Select(g => new GeometryFeature(g)).ToList();
        }

        public static Coordinate ToCoordinate(this MPoint point)
        {
            return new Coordinate(point.X, point.Y);
        }
    }
}

namespace Mapsui.Rendering
{
    public interface IWidgetRenderer
    {
    }
}

namespace Mapsui.Rendering.Skia
{
    /// <summary>
    /// The map's renderer: here only the widget renderers the app registers.
    /// </summary>
    public class MapRenderer
    {
        public IDictionary<Type, IWidgetRenderer> WidgetRenders { get; } = new Dictionary<Type, IWidgetRenderer>();
    }
}

namespace Mapsui.Rendering.Skia.Extensions
{
    public static class ColorExtensions
    {
        public static SKColor ToSkia(this Color color)
        {
            return new SKColor((byte)color.R, (byte)color.G, (byte)color.B, (byte)color.A);
        }
    }
}

namespace Mapsui.Rendering.Skia.SkiaWidgets
{
    public class PerformanceWidgetRenderer : IWidgetRenderer
    {
        /// <summary>
        /// The position, text size and colours are ignored here, while Mapsui's renderer uses them
        /// to place and draw the performance text.
        /// </summary>
        public PerformanceWidgetRenderer(float x, float y, float textSize, SKColor textColor, SKColor backgroundColor)
        {
        }
    }
}
