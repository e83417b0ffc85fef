// Stand-in for GeoJSON.Net.Geometry (package GeoJSON.Net), written from EditRouteViewModel's GeoJSON export.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GeoJSON.Net.Geometry;

/// <summary>A geometry that a feature can hold.</summary>
public interface IGeometryObject
{
}

/// <summary>A position; GeoJSON writes it as [longitude, latitude].</summary>
[JsonConverter(typeof(PositionConverter))]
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

class PositionConverter : JsonConverter<Position>
{
    public override void WriteJson(JsonWriter writer, Position value, JsonSerializer serializer)
    {
        new JArray(value.Longitude, value.Latitude).WriteTo(writer);
    }

    /// <summary>
    /// This converter only writes positions, while GeoJSON.Net also reads [longitude, latitude]
    /// arrays back.
    /// </summary>
    public override bool CanRead => false;

    public override Position ReadJson(JsonReader reader, Type objectType, Position existingValue, bool hasExistingValue, JsonSerializer serializer)
        => throw new NotSupportedException();
}

public class Point : IGeometryObject
{
    public Point(Position coordinates)
    {
        Coordinates = coordinates;
    }

    [JsonProperty("type")]
    public string Type => "Point";

    [JsonProperty("coordinates")]
    public Position Coordinates { get; }
}

public class LineString : IGeometryObject
{
    /// <summary>
    /// No minimum here; GeoJSON.Net rejects fewer than two positions.
    /// </summary>
    public LineString(IEnumerable<Position> coordinates)
    {
        Coordinates = coordinates.ToList();
    }

    [JsonProperty("type")]
    public string Type => "LineString";

    [JsonProperty("coordinates")]
    public List<Position> Coordinates { get; }
}
