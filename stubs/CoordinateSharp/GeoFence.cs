// Stand-in for CoordinateSharp's GeoFence and its Drawer (package CoordinateSharp), written from the app's calls.
namespace CoordinateSharp;

/// <summary>A polygon (or polyline) of latitude/longitude points.</summary>
public class GeoFence
{
    readonly List<Point> points;

    public GeoFence(List<Point> points)
    {
        this.points = points;
    }

    /// <summary>Even-odd ray test in latitude/longitude; the last point joins the first.</summary>
    public bool IsPointInPolygon(Coordinate point)
    {
        double lat = point.Latitude.ToDouble(), lng = point.Longitude.ToDouble();
        bool inside = false;
        for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
        {
            Point a = points[i], b = points[j];
            if ((a.Latitude > lat) != (b.Latitude > lat)
                && lng < (b.Longitude - a.Longitude) * (lat - a.Latitude) / (b.Latitude - a.Latitude) + a.Longitude)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Distance to the nearest point of the line through the points in order (not closed); the
    /// nearest point of each segment is found in a flat projection around <paramref name="point"/>.
    /// Null when the fence has no points.
    /// </summary>
    public Distance DistanceFromNearestPolyLine(Coordinate point)
    {
        double lat0 = point.Latitude.ToDouble(), lng0 = point.Longitude.ToDouble();
        double cos0 = Math.Cos(Distance.ToRadians(lat0));
        (double X, double Y) Project(Point p) => (Wrap(p.Longitude - lng0) * cos0, p.Latitude - lat0);

        Distance nearest = null;
        for (int i = 0; i < points.Count; i++)
        {
            Point a = points[i], b = points[Math.Min(i + 1, points.Count - 1)];
            var pa = Project(a);
            var pb = Project(b);
            double dx = pb.X - pa.X, dy = pb.Y - pa.Y;
            double lengthSquared = dx * dx + dy * dy;
            double t = lengthSquared == 0 ? 0 : Math.Clamp(-(pa.X * dx + pa.Y * dy) / lengthSquared, 0, 1);
            var closest = new Coordinate(a.Latitude + t * (b.Latitude - a.Latitude), a.Longitude + t * Wrap(b.Longitude - a.Longitude));
            var d = new Distance(point, closest);
            if (nearest == null || d.Kilometers < nearest.Kilometers)
                nearest = d;
        }
        return nearest;
    }

    static double Wrap(double degrees) => degrees > 180 ? degrees - 360 : degrees < -180 ? degrees + 360 : degrees;

    public class Point
    {
        public Point(double lat, double lng)
        {
            Latitude = lat;
            Longitude = lng;
        }

        internal double Latitude { get; }
        internal double Longitude { get; }
    }

    /// <summary>
    /// Draws a shape from a start coordinate: each <see cref="Draw"/> turns by the given degrees
    /// (clockwise, from the start bearing) and goes the given distance along a great circle.
    /// </summary>
    public class Drawer
    {
        readonly List<Coordinate> points = [];
        double bearing;

        public Drawer(Coordinate coordinate, Shape shape, double initialBearing)
        {
            points.Add(coordinate);
            bearing = initialBearing;
        }

        public IReadOnlyList<Coordinate> Points => points;
        public Coordinate Last => points[^1];

        public void Draw(Distance distance, double bearingChange)
        {
            bearing = (bearing + bearingChange) % 360;
            double angular = distance.Kilometers / Distance.EarthRadiusKm, theta = Distance.ToRadians(bearing);
            double lat1 = Distance.ToRadians(Last.Latitude.ToDouble()), lng1 = Distance.ToRadians(Last.Longitude.ToDouble());
            double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(angular) + Math.Cos(lat1) * Math.Sin(angular) * Math.Cos(theta));
            double lng2 = lng1 + Math.Atan2(Math.Sin(theta) * Math.Sin(angular) * Math.Cos(lat1), Math.Cos(angular) - Math.Sin(lat1) * Math.Sin(lat2));
            points.Add(new Coordinate(lat2 * 180 / Math.PI, Wrap(lng2 * 180 / Math.PI), Last.EagerLoadSettings));
        }

        /// <summary>Closes the polygon by drawing back to its first point.</summary>
        public void Close()
        {
            points.Add(points[0]);
        }
    }
}

public enum Shape
{
    Polygon
}
