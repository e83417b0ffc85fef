using BrideZa.Models;

namespace BrideZa
{
    /// <summary>
    /// App-wide constants, keys and debugging switches, read through App.ConstantsVar.
    /// Server addresses default to production; when the environment variable BRIDEZA_SERVER is set
    /// (e.g. http://127.0.0.1:5080) every server address points at that one server instead, with
    /// the same paths.
    /// </summary>
    public class Constants
    {
        private static readonly string Server = Environment.GetEnvironmentVariable("BRIDEZA_SERVER")?.TrimEnd('/');

        /// <summary>
        /// The production address, or BRIDEZA_SERVER when it is set
        /// </summary>
        private static string ServerOr(string production)
        {
            return string.IsNullOrEmpty(Server) ? production : Server;
        }

        #region Servers (base URLs have no trailing slash; callers add the path)
        public string AccountAPIURL { get; } = ServerOr("https://api.chartservice.example");
        public string NOAATidesURL { get; } = ServerOr("https://api.tidesandcurrents.noaa.gov");
        public string VisualCrossingURL { get; } = ServerOr("https://weather.visualcrossing.com");
        public string NOAAChartsURL { get; } = ServerOr("https://gis.charttools.noaa.gov");
        public string MapboxURL { get; } = ServerOr("https://api.mapbox.com");
        public string MarineForecastURL { get; } = string.IsNullOrEmpty(Server) ? "https://weather-proxy.example/" : Server + "/weather-proxy/";
        public string WebSocketURL { get; } = string.IsNullOrEmpty(Server) ? "wss://api.chartservice.example/ws" : "ws" + Server.Substring(4) + "/ws";
        public string FeedbackURL { get; } = ServerOr("https://api.chartservice.example") + "/feedback";
        public string SubscriptionURL { get; } = ServerOr("https://api.chartservice.example") + "/subscription/validate";
        /// <summary>
        /// S3 endpoint, addressed path style (/bucket/key)
        /// </summary>
        public string S3ServiceURL { get; } = ServerOr("https://s3.us-west-2.amazonaws.com");
        public string MapsBucket { get; } = "bridezaavailablemaps";
        /// <summary>
        /// Default address offered on the custom map page
        /// </summary>
        public string CustomMapURL { get; } = ServerOr("http://192.168.0.145") + "/";
        #endregion

        #region Keys
        public string AWS_API_Gateway { get; } = "YOUR_API_KEY";
        public string WeatherAPI { get; } = "YOUR_WEATHER_API_KEY";
        public string userPoolID { get; } = "YOUR_USER_POOL_ID";
        public string clientID { get; } = "YOUR_CLIENT_ID";
        public string clientSecret { get; } = "YOUR_CLIENT_SECRET";
        #endregion

        #region Timeouts (seconds)
        public int GeneralTimeout { get; } = 30;
        public int WeatherTimeoutSeconds { get; } = 30;
        public int NOAAWeatherTimeoutSeconds { get; } = 30;
        #endregion

        #region Maps
        /// <summary>
        /// Base map style set when a recommendation list is applied
        /// </summary>
        public string RecommendedBaseMap { get; } = "NOAA";

        /// <summary>
        /// Recommendation lists offered on the maps page; "Enable All" and "Disable All" only switch
        /// the downloaded maps on or off
        /// </summary>
        public IEnumerable<MapRecommendationLists> MapRecommendations { get; } = new List<MapRecommendationLists>
        {
            new MapRecommendationLists { Name = "Nushagak Bay", Description = "The Nushagak Bay overlay", MapConfigurations = new List<MBTileMaps>
            {
                new MBTileMaps { GUID = "6a1f4b9e-3c1d-4e7a-9a52-1b0c8d2e7f01", LoadOnMap = true, MapOpacity = 60, Priority = 1 }
            } },
            new MapRecommendationLists { Name = "Enable All", Description = "Show every downloaded map", MapConfigurations = new List<MBTileMaps>() },
            new MapRecommendationLists { Name = "Disable All", Description = "Hide every map", MapConfigurations = new List<MBTileMaps>() }
        };
        #endregion

        #region Location sharing
        /// <summary>
        /// Last position sent to the sharing server; null until the first send
        /// </summary>
        public Location LastPositionShared { get; set; }
        /// <summary>
        /// Miles moved under which a share waits at least 30 seconds
        /// </summary>
        public double DistanceLevelOneBeforeTransmitting { get; } = 0.1;
        /// <summary>
        /// Miles moved under which a share waits at least a minute
        /// </summary>
        public double DistanceLevelTwoBeforeTransmitting { get; } = 0.01;
        #endregion

        #region Debugging
        public bool DebuggingEnabled { get; set; }
        public bool LocationDebugging { get; set; }
        public bool ChatDebugging { get; set; } = true;
        public bool WayPointDebugging { get; set; } = true;
        public bool SentMessagesDebugging { get; set; }

        /// <summary>
        /// Handler on App.ApplicationLogHandler: appends each entry to error_log.txt in the app data folder
        /// </summary>
        public void SaveErrorMessage(object sender, ApplicationLogEntry entry)
        {
            try
            {
                File.AppendAllText(Path.Combine(FileSystem.AppDataDirectory, "error_log.txt"), $"[{entry.Date}] {entry.Name}: {entry.Message}\n");
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region Help texts
        public string PriorityHelp { get; } = "Maps with a lower priority number are drawn on top of maps with a higher one.";
        public string TransparencyHelp { get; } = "How much of the base map shows through this map: 0 is fully see-through, 100 is solid.";
        public string HeadingLineButtonHelp { get; } = "Draws a line ahead of the boat along its heading, either a set distance long or as far as the boat travels in a set time.";
        public string NavigationHelp { get; } = "Settings for the map while navigating: rotation, screen always on and the position averaging.";
        public string BoundaryHelp { get; } = "Shows boundary lines on the map, with their width and colours and the distance at which the distance readout changes from miles to feet.";
        public string BoundaryAlarmHelp { get; } = "Warns when the boat comes closer to a boundary line than the alarm distance, with a message and optionally a sound.";
        public string TrackLinesHelp { get; } = "Records the boat's track: a position every interval, up to the maximum number of positions.";
        public string BetaHelp { get; } = "Turns on features that are still being tested.";
        public string GridHelp { get; } = "Draws a labelled grid over the chosen fishing area; the grid code sets the labels and colours.";
        #endregion
    }
}
