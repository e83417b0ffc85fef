using SQLite;
using SQLiteNetExtensions.Attributes;

namespace BrideZa.Models
{
    /// <summary>
    /// A NOAA tide prediction station, as listed by the NOAA stations service
    /// </summary>
    public class NoaaTideStations
    {
        [PrimaryKey]
        public string id { get; set; }
        public string name { get; set; } = "";
        public string state { get; set; } = "";
        public double lat { get; set; }
        public double lng { get; set; }

        /// <summary>
        /// Distance from the device, filled for display only
        /// </summary>
        [Ignore]
        public double Distance { get; set; }
    }

    /// <summary>
    /// Root of the NOAA stations service answer
    /// </summary>
    public class NoaaTideRoot
    {
        public List<NoaaTideStations> stations { get; set; } = new List<NoaaTideStations>();
    }

    /// <summary>
    /// One high or low water prediction (time t, height v in feet) for a station
    /// </summary>
    public class TidePrediction
    {
        [PrimaryKey, AutoIncrement]
        public int LocalId { get; set; }
        public DateTime t { get; set; }
        public double v { get; set; }

        [TextBlob("StationBlob")]
        public NoaaTideStations Station { get; set; }
        public string StationBlob { get; set; } = "";
    }

    /// <summary>
    /// Root of the NOAA predictions answer
    /// </summary>
    public class TideRoot
    {
        public List<TidePrediction> predictions { get; set; } = new List<TidePrediction>();
    }
}
