// Stand-in for Shiny.Locations' GPS types: requests, readings and the distance filter value.
namespace Shiny.Locations;

/// <summary>
/// Only meters exist in this stub; Shiny's Distance also converts to and from kilometers and miles.
/// </summary>
public enum GpsAccuracy
{
    Lowest,
    Low,
    Normal,
    High,
    Highest,
}

public enum GpsBackgroundMode
{
    None,
    Standard,
    Realtime,
}

public class GpsRequest
{
    public GpsAccuracy Accuracy { get; set; } = GpsAccuracy.Normal;

    public GpsBackgroundMode BackgroundMode { get; set; } = GpsBackgroundMode.None;
}

public class Position
{
    public Position(double latitude, double longitude)
    {
        Latitude = latitude;
        Longitude = longitude;
    }

    public double Latitude { get; }

    public double Longitude { get; }
}

public class GpsReading
{
    public GpsReading(Position position, double positionAccuracy, double speed, double heading, DateTimeOffset timestamp)
    {
        Position = position;
        PositionAccuracy = positionAccuracy;
        Speed = speed;
        Heading = heading;
        Timestamp = timestamp;
    }

    public Position Position { get; }

    /// <summary>Accuracy of the position in meters.</summary>
    public double PositionAccuracy { get; }

    /// <summary>Speed in meters per second.</summary>
    public double Speed { get; }

    /// <summary>Course in degrees from north.</summary>
    public double Heading { get; }

    public DateTimeOffset Timestamp { get; }
}

public class Distance
{
    Distance(double meters) => TotalMeters = meters;

    public double TotalMeters { get; }

    public static Distance FromMeters(double meters) => new Distance(meters);
}
