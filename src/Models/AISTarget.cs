namespace BrideZa.Models
{
    /// <summary>
    /// An AIS vessel seen on the websocket, or allowed through the AIS filter
    /// </summary>
    public class AISTarget
    {
        public string MMSI { get; set; } = "";
        public string Name { get; set; } = "";
        public string Source { get; set; } = "";
        public string Destination { get; set; } = "";
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public DateTime LastUpdated { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// One entry of the watch alarm history ("Start", "Reset", "Stopped", "Alarm Sounding")
    /// </summary>
    public class WatchAlarm
    {
        public string Type { get; set; } = "";
        /// <summary>
        /// Countdown minutes at the time of the entry
        /// </summary>
        public int Counter { get; set; }
    }
}
