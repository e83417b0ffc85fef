// Stand-in for CoordinateSharp's Distance (package CoordinateSharp), written from the app's calls.
namespace CoordinateSharp;

/// <summary>
/// A distance, given in kilometres or measured between two coordinates along a great circle of a
/// sphere with the Earth's mean radius; <see cref="Bearing"/> is then the initial bearing from the
/// first to the second, in degrees from true north.
/// </summary>
public class Distance
{
    internal const double EarthRadiusKm = 6371.0088;

    public Distance(double km)
    {
        Kilometers = km;
    }

    public Distance(Coordinate c1, Coordinate c2)
    {
        double lat1 = ToRadians(c1.Latitude.ToDouble()), lat2 = ToRadians(c2.Latitude.ToDouble());
        double dLat = lat2 - lat1, dLon = ToRadians(c2.Longitude.ToDouble() - c1.Longitude.ToDouble());
        double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(dLon / 2), 2);
        Kilometers = 2 * EarthRadiusKm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        double y = Math.Sin(dLon) * Math.Cos(lat2);
        double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);
        Bearing = (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
    }

    public double Kilometers { get; }
    public double Meters => Kilometers * 1000;
    public double Feet => Meters / 0.3048;
    public double NauticalMiles => Kilometers / 1.852;
    public double Bearing { get; }

    internal static double ToRadians(double degrees) => degrees * Math.PI / 180;
}
