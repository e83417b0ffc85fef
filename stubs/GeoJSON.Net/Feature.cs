// Stand-in for GeoJSON.Net.Feature (package GeoJSON.Net), written from EditRouteViewModel's GeoJSON export.
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;

namespace GeoJSON.Net.Feature;

public class Feature
{
    /// <summary>
    /// Null properties stay null here and serialize as null; GeoJSON.Net puts an empty dictionary
    /// in their place.
    /// </summary>
    public Feature(IGeometryObject geometry, Dictionary<string, object> properties, string id)
    {
        Geometry = geometry;
        Properties = properties;
        Id = id;
    }

    [JsonProperty("type")]
    public string Type => "Feature";

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    public string Id { get; }

    [JsonProperty("geometry")]
    public IGeometryObject Geometry { get; }

    [JsonProperty("properties")]
    public Dictionary<string, object> Properties { get; }
}

public class FeatureCollection
{
    public FeatureCollection(List<Feature> features)
    {
        Features = features;
    }

    [JsonProperty("type")]
    public string Type => "FeatureCollection";

    [JsonProperty("features")]
    public List<Feature> Features { get; }
}
