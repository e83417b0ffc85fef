/*
 * Holds the user's settings as a single SQLite row, with each initializer giving the value a newly
 * made Settings starts with. The list, dictionary and colour properties carry TextBlob attributes
 * that name a string property to hold their serialized text. AllowedAISDestinationsBlob builds
 * that text from its list with Newtonsoft.Json on every read and rebuilds the list on every write,
 * while the other blob strings are plain stored text. CurrentLocation is marked Ignore, so it
 * stays in memory only. AISDisplayTypes chooses how AIS boats are shown.
 */
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace BrideZa.Models
{
    /// <summary>
    /// The app's settings: one row, Id 1, read with GetSetting(1) and written back with UpdateSetting
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Starts at 0 on a new object, and SQLite assigns the next key when that object is
        /// inserted.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        // Account and sign-in
        public string UserSub { get; set; } = "";
        public string Username { get; set; } = "";
        public string VesselName { get; set; } = "";
        public string Email { get; set; } = "";
        public string IdToken { get; set; } = "";
        public string user_token { get; set; } = "";
        public string user_refresh_token { get; set; } = "";
        public string user_token_issuedtime { get; set; } = "";
        /// <summary>
        /// UTC ticks, as text
        /// </summary>
        public string user_token_expiration { get; set; } = "";
        public string user_UserID { get; set; } = "";
        public string user_sub { get; set; } = "";
        public string username_secure { get; set; } = "";
        public bool SavePassword { get; set; }
        public bool SignInError { get; set; }
        /// <summary>
        /// DateTime.MinValue lies before any real time, so on a fresh row any check that this
        /// moment has passed holds at once.
        /// </summary>
        public DateTime SignInErrorNotification { get; set; } = DateTime.MinValue;
        public bool ProcessorEnabled { get; set; }
        public string ProcessorGuid { get; set; } = "";

        // Subscription
        public bool HasPurchasedSub { get; set; }
        public bool HasTippedSub { get; set; }
        public bool IsSubValid { get; set; }
        public bool CheckSubStatus { get; set; }
        /// <summary>
        /// "None", or "PrePaid" for a subscription paid outside the store
        /// </summary>
        public string SubscriptionType { get; set; } = "None";
        public DateTime SubExpirationDate { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Also starts at DateTime.MinValue, so on a fresh row any test of whether this time has
        /// been reached is already true.
        /// </summary>
        public DateTime NextSubscriptionCheck { get; set; } = DateTime.MinValue;
        public string SubValidationToken { get; set; } = "";

        // Sharing
        /// <summary>
        /// Seconds between location shares
        /// </summary>
        public double SharingFrequency { get; set; } = 30;
        /// <summary>
        /// UTC
        /// </summary>
        public DateTime LastLocationSent { get; set; } = DateTime.MinValue;
        /// <summary>
        /// UTC
        /// </summary>
        public DateTime LastSharedWaypointCheck { get; set; } = DateTime.MinValue;
        /// <summary>
        /// With LastSharedWaypointCheck starting at DateTime.MinValue, the 15-minute gap has
        /// already passed on a fresh row.
        /// </summary>
        public int MinutesBeforeWaypointCheck { get; set; } = 15;
        public bool EnableDepthSharing { get; set; }
        public bool AISSharingEnabled { get; set; }
        public double DepthSounderOffset { get; set; }

        // NMEA device; no connection is made while the host is empty
        public string NMEAServerHost { get; set; } = "";
        /// <summary>
        /// Used together with NMEAServerHost as the host and port pair of the NMEA device.
        /// </summary>
        public int NMEAServerPort { get; set; } = 1456;
        public bool EnableUseNMEALocation { get; set; }

        // General
        /// <summary>
        /// "Streets", "Satellite" or "NOAA"
        /// </summary>
        public string BaseMapStyle { get; set; } = "Streets";
        public string AnnouncementFilter { get; set; } = "All";
        public string LastAreaUsed { get; set; } = "";
        /// <summary>
        /// Seconds
        /// </summary>
        public double ConnectionTimeout { get; set; } = 30;
        public bool BetaOptions { get; set; }
        public bool AllowMapRotation { get; set; }
        public bool AlwaysOnDisplay { get; set; }
        public bool HideNavBarsOnPhoneInLandscape { get; set; }
        public bool MultiplePinsAllowed { get; set; }
        public int AveragePositionCount { get; set; } = 5;
        public double PinFontSize { get; set; } = 12;
        public int TidesListToShowOnMap { get; set; } = 5;
        public int WeatherForcastedDefaultDays { get; set; } = 7;
        public string CurrentOverlay { get; set; } = "";
        public bool DownloadingOverlays { get; set; }
        public bool ShowPushDownloadPageAlert { get; set; } = true;
        /// <summary>
        /// Ignore keeps this out of the table, so a row read back from the database has it null
        /// until code sets it again.
        /// </summary>
        [Ignore]
        public Location CurrentLocation { get; set; }

        // AIS
        public bool ShowAISVessels { get; set; } = true;
        public bool ShowAISLabels { get; set; } = true;
        /// <summary>
        /// TextBlob gives the name of the string property that carries this list's serialized text.
        /// </summary>
        [TextBlob("AllowedAISDestinationsBlob")]
        public List<AISTarget> AllowedAISDestinations { get; set; } = new List<AISTarget>();
        // GetSetting/UpdateSetting read and write the row without the TextBlob calls, so the list keeps its text here
        public string AllowedAISDestinationsBlob { get => JsonConvert.SerializeObject(AllowedAISDestinations); set => AllowedAISDestinations = JsonConvert.DeserializeObject<List<AISTarget>>(value ?? "") ?? new List<AISTarget>(); }
        public bool DisplayNMEA { get; set; } = true;
        public bool StopAISUpdatesInBackgroundWhenMinimized { get; set; }
        public bool HighlightPinOnAisUpdate { get; set; }
        public bool DisplayTargetType { get; set; }
        public bool DisplayStatus { get; set; }
        public bool DisplayHeading { get; set; }
        public AISDisplayTypes BoatDisplayType { get; set; }
        public bool MaxDistanceFilter { get; set; }
        public bool TargetDistanceFromYou { get; set; }
        public string UserDesignatedAISMMSI { get; set; } = "";
        public string UserDesignatedAISClass { get; set; } = "";
        [TextBlob("AISTargetsBlob")]
        public List<LocationResponseMessage> AISTargets { get; set; } = new List<LocationResponseMessage>();
        /// <summary>
        /// Unlike AllowedAISDestinationsBlob, this is a plain auto-property, so nothing in this
        /// class fills it from AISTargets or reads it back.
        /// </summary>
        public string AISTargetsBlob { get; set; } = "";

        // Group members
        public bool DisplayGroupMembers { get; set; } = true;
        public double RemoveGroupBoatsAfterMinutes { get; set; } = 60;
        public int StreetViewLevel { get; set; }
        public DateTime PanicEndTime { get; set; } = DateTime.MinValue;

        // Charts and fog
        public bool EnableBackupServers { get; set; }
        [TextBlob("CheckedChartsBlob")]
        public List<string> CheckedCharts { get; set; } = new List<string>();
        /// <summary>
        /// A plain stored string like AISTargetsBlob, so it is not tied to CheckedCharts within
        /// this class.
        /// </summary>
        public string CheckedChartsBlob { get; set; } = "";
        /// <summary>
        /// Chart name to FileDesignation
        /// </summary>
        [TextBlob("FileDesignationsBlob")]
        public Dictionary<string, int> FileDesignations { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// Holds the text for the chart-name-to-designation dictionary, and is likewise a plain
        /// string here.
        /// </summary>
        public string FileDesignationsBlob { get; set; } = "";
        public bool FoggyWeatherMode { get; set; }
        [TextBlob("FoggyDayChartsBlob")]
        public List<string> FoggyDayCharts { get; set; } = new List<string>();
        public string FoggyDayChartsBlob { get; set; } = "";
        [TextBlob("FogWeatherColorBlob")]
        public Color FogWeatherColor { get; set; } = Colors.Gray.WithAlpha(0.5f);
        public string FogWeatherColorBlob { get; set; } = "";

        // Grid
        /// <summary>
        /// "None" or a grid name from the grid options
        /// </summary>
        public string GridEnabled { get; set; } = "None";
        /// <summary>
        /// Sits on the same zoom scale as the waypoint and log zoom levels below.
        /// </summary>
        public double GridZoomLevel { get; set; } = 10;
        public double GridWidthMiles { get; set; } = 1;
        public int GridWidth { get; set; } = 20;
        public int GridHeight { get; set; } = 20;
        /// <summary>
        /// Works together with GridLabelCode and IncludeColorLabelonGrid to set the grid labels.
        /// </summary>
        public bool CodedGrid { get; set; }
        public bool IncludeColorLabelonGrid { get; set; }
        /// <summary>
        /// Six digits
        /// </summary>
        public string GridLabelCode { get; set; } = "012315";

        // Heading line
        /// <summary>
        /// "Distance" or "Time"
        /// </summary>
        public string HeadingLineType { get; set; } = "Distance";
        /// <summary>
        /// HeadingLineType chooses whether HeadingTime or HeadingDistance sets the length of the
        /// heading line.
        /// </summary>
        public double HeadingTime { get; set; } = 1;
        public double HeadingDistance { get; set; } = 1;
        public string HeadingLineColor { get; set; } = "#FF0000FF";

        // Boundaries
        public bool DisplayBoundaryLines { get; set; } = true;
        /// <summary>
        /// Given in statute miles, so 0.1 × 5280 ft puts the switch from miles to feet at 528 ft.
        /// </summary>
        public double BoundaryDistanceMilestoFt { get; set; } = 0.1;
        public float BoundaryLineStrokeWidth { get; set; } = 3;
        public string StandardBoundaryColor { get; set; } = "#FFFF0000";
        public string ClosestBoundaryColor { get; set; } = "#FFFFA500";
        public bool LineAlarm { get; set; }
        /// <summary>
        /// LineAlarmDistance below is in nautical miles, unlike BoundaryDistanceMilestoFt: its
        /// default of 0.1 nmi is about 608 ft, against 528 ft for 0.1 statute miles.
        /// </summary>
        public bool AudioAlarm { get; set; }
        /// <summary>
        /// Nautical miles
        /// </summary>
        public double LineAlarmDistance { get; set; } = 0.1;

        // Waypoints, routes and logs
        public bool DisplayWaypoints { get; set; } = true;
        public bool DisplaySystemWaypoints { get; set; } = true;
        public bool DisplayRoutes { get; set; } = true;
        public bool DisplayLogs { get; set; } = true;
        public double WaypointZoomLevel { get; set; } = 12;
        /// <summary>
        /// Each waypoint's VisibleZoomEdit is added to this level, so an edit of 2 gives that
        /// waypoint a level of 12.
        /// </summary>
        public double SystemWaypointZoomLevel { get; set; } = 10;
        public double LogZoomLevel { get; set; } = 12;
        public float WaypointPinScale { get; set; } = 5;
        public float WaypointTransparency { get; set; } = 0;
        public float LogPinScale { get; set; } = 5;
        public string WaypointColor { get; set; } = "#FF0000FF";

        // Track lines
        public bool TracklinesEnabled { get; set; }
        public bool TrackLinesDisplayLine { get; set; } = true;
        public bool TrackLinesDisplayPoint { get; set; }
        /// <summary>
        /// Seconds between recorded positions
        /// </summary>
        public int TrackLineInterval { get; set; } = 30;
        /// <summary>
        /// At the default TrackLineInterval of 30 s, 1000 points cover 30,000 s, about 8.3 hours of
        /// track.
        /// </summary>
        public int MaximumTrackPoints { get; set; } = 1000;
        public string TrackLineColor { get; set; } = "#FFFF0000";
    }

    /// <summary>
    /// How AIS boats are shown: by zoom level, or filtered
    /// </summary>
    public enum AISDisplayTypes
    {
        /// <summary>
        /// As the first member it has the value 0, so BoatDisplayType on a newly made Settings is
        /// Zoom.
        /// </summary>
        Zoom,
        Filtered
    }
}
