using System.Text.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace BrideZa.Models
{
    /// <summary>
    /// A recorded track line; its points are kept as text in TrackPointBlob
    /// </summary>
    public class TrackLines
    {
        /// <summary>
        /// Local primary key; 0 means not stored yet
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int LocalId { get; set; }

        [MaxLength(64)]
        public string GUID { get; set; } = Guid.NewGuid().ToString();
        [MaxLength(64)]
        public string Name { get; set; } = "";
        [MaxLength(1028)]
        public string Description { get; set; } = "";

        [TextBlob("TrackPointBlob")]
        public List<TrackPoint> TrackPoint { get; set; } = new List<TrackPoint>();
        public string TrackPointBlob { get; set; } = "";

        /// <summary>
        /// The track as a GeoJSON FeatureCollection with one LineString feature
        /// </summary>
        public string ExportGeoJson()
        {
            var feature = new
            {
                type = "Feature",
                properties = new { name = Name, description = Description, guid = GUID },
                geometry = new { type = "LineString", coordinates = TrackPoint.Select(p => new[] { p.Lng, p.Lat }) }
            };
            return JsonSerializer.Serialize(new { type = "FeatureCollection", features = new[] { feature } });
        }
    }
}

namespace BrideZa
{
    /// <summary>
    /// One recorded position of a track line
    /// </summary>
    public class TrackPoint
    {
        [PrimaryKey, AutoIncrement]
        public int LocalId { get; set; }

        [MaxLength(64)]
        public string TrackGUID { get; set; } = "";
        [MaxLength(64)]
        public string Name { get; set; } = "";
        public DateTime Time { get; set; } = DateTime.Now;
        public double Lat { get; set; }
        public double Lng { get; set; }
        public double Speed { get; set; }
        public double Heading { get; set; }
        public double Accuracy { get; set; }
    }
}
