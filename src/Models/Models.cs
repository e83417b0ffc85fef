using SQLite;
using Mapsui.UI.Maui;
using CommunityToolkit.Mvvm.Messaging.Messages;
using SQLiteNetExtensions.Attributes;

namespace BrideZa.Models
{
    /// <summary>
    /// Model Representing the User Log Entries that are saved on device
    /// </summary>
    public class LogEntry()
    {
        /// <summary>
        /// Local primary key for a log
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int LocalId { get; set; }

        /// <summary>
        /// Represents the name of the log
        /// </summary>
        [MaxLength(64)]
        public string Name { get; set; } = "Empty";

        /// <summary>
        /// Represents the district the log is associated
        /// </summary>
        [MaxLength(64)]
        public string District { get; set; } = "";
        
        /// <summary>
        /// A list of coordinate points, stored as a blob in the database
        /// </summary>
        [TextBlob("PointsBlob")]
        public List<Point> Points
        {
            // Returns the live list, so adding or removing items in place never passes through the
            // setter and leaves UpdatedTime.Points unchanged.
            get { return _points; }
            set
            {
                // Any assignment refreshes the Points timestamp, including the one made when a row
                // is read back from the database, so a freshly loaded entry reports its points as
                // changed at load time.
                UpdatedTime.Points = DateTime.Now;
                _points = value;

            }
        }
        /// <summary>
        /// Starts empty rather than null so callers can add points before the first assignment.
        /// </summary>
        private List<Point> _points = [];

        /// <summary>
        /// A string representation of the point list
        /// </summary>
        public string PointsBlob { get; set; }

        /// <summary>
        /// A list of the fish catches for this particuarl location/log 
        /// </summary>
        [TextBlob("CatchesBlob")]
        public List<Catch> Catches { get; set; } = [];

        /// <summary>
        /// A string representation of the catch list
        /// </summary>
        public string CatchesBlob { get; set; } = "";

        /// <summary>
        /// The creation date/time
        /// </summary>
        public DateTime DateTicks { get; set; } = DateTime.Now;

        /// <summary>
        /// The log body text, unrestricted user free form
        /// </summary>
        [MaxLength(2056)]
        public string TextBody { get; set; } = "";
        
        /// <summary>
        /// A tag string, used to search this log
        /// </summary>
        [MaxLength(255)]
        public string Tags { get; set; } = "";

        /// <summary>
        /// A reference to an icon to represent the log type
        /// </summary>
        [MaxLength(255)]
        public string IconSource { get; set; } = "DrasaRo.Resources.Icons.default.png";

        /// <summary>
        /// Backup parent GUID - If connected to a marker list, reference can be held here
        /// </summary>
        [MaxLength(64)]
        public string ParentGUID { get; set; }
        
        /// <summary>
        /// Globally unique identifier for the log
        /// </summary>
        [MaxLength(64)]
        public string GUID { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// blob for conversion to weather data
        /// </summary>
        public string WeatherBlob { get; set; } = "";


        /// <summary>
        /// Rotation value for icons on the map
        /// </summary>
        public float IconRotation { get; set; } = 0;

        
        /// <summary>
        /// Location Latitude
        /// </summary>
        [MaxLength(64)]
        public double? Lat { get; set; }
      
        /// <summary>
        /// Location Longitude
        /// </summary>
        [MaxLength(64)]
        public double? Lng { get; set; }

        /// <summary>
        /// Weather object for the log entry
        /// </summary>
        [TextBlob("WeatherBlob")]
        public WeatherEntry Weather { get; set; }

        /// <summary>
        /// Start time for the Log Entry Fishing Opener
        /// </summary>
        public DateTime OpenerStart { get; set; } = DateTime.Now;
        
        /// <summary>
        /// End of the opening fishing time
        /// </summary>
        public DateTime OpenerEnd { get; set; } = DateTime.Now;

        /// <summary>
        /// List that contains updated times for each data element in the log, will be used to update log infrom from cloud services
        /// </summary>
        [TextBlob("UpdatedTimeBlob")]
        public UpdateInfo UpdatedTime { get; set; } = new UpdateInfo();

        /// <summary>
        /// Blob form of update time list
        /// </summary>
        public string UpdatedTimeBlob { get; set; } = "";

        //TideStation data
        public string TideStation { get; set; }
        /// <summary>
        /// Each of these fields has a matching timestamp in UpdateInfo that must be set by hand
        /// when the value changes; only Points updates its own.
        /// </summary>
        public string TrackLineGUID { get; set; }
    }

    /// <summary>
    /// Update list object for all other fields in the log entry, this will be used by the clound serverice to synch data to remote server
    /// </summary>
    public class UpdateInfo
    {
        
        /// <summary>
        /// One timestamp per log field, all defaulting to construction time, so a new entry looks
        /// as if every field was just changed.
        /// </summary>
        public DateTime Name { get; set; } = DateTime.Now;
        public DateTime District { get; set; } = DateTime.Now;
        public DateTime Points { get; set; } = DateTime.Now;
        public DateTime Catches{ get; set; } = DateTime.Now;
        /// <summary>
        /// Covers both OpenerStart and OpenerEnd on the log entry with a single time.
        /// </summary>
        public DateTime OpenerTimes { get; set; } = DateTime.Now;
        public DateTime TextBody{ get; set; } = DateTime.Now;
        public DateTime Tags{ get; set; } = DateTime.Now;
        public DateTime IconSource{ get; set; } = DateTime.Now;
        /// <summary>
        /// Covers both Lat and Lng on the log entry with a single time.
        /// </summary>
        public DateTime Location { get; set; } = DateTime.Now;

        /// <summary>
        /// These two were added alongside the LogEntry fields of the same names and must be kept in
        /// step if more fields gain timestamps.
        /// </summary>
        public DateTime TideStation { get; set; } = DateTime.Now;
        public DateTime TrackLineGUID { get; set; } = DateTime.Now;

    }

    /// <summary>
    /// Catch object contained in the log that represents a positive fish catch location, it will allow users to mark catch data for that particular point,
    /// multiple can be stored in a single log entry
    /// </summary>
    public class Catch
    {
        /// <summary>
        /// Name and address of this catch point
        /// </summary>
        public string Name { get; set; }= "";
        
        /// <summary>
        /// Location latitude
        /// </summary>
        public double Lat { get; set; }

        /// <summary>
        /// Location longitude
        /// </summary>
        public double Lng { get; set; }
        
        /// <summary>
        /// Catch Type: FishMarket, Trawler, Delivery, etc
        /// </summary>
        public string Type { get; set; } = "Delivery";
        
        /// <summary> 
        /// Fish species:i.e "Mixed Variety", "Atlantic Cod", "Azore hake", "Atlantic Herring", "Spanish Mackeral", 
        /// "Blue Whiting", "European Hake", "Lagoon Offering", "Goxe", "Atlantic Cod","King Klip", 
        /// "White Horse Mackerel","Chub Mackerel", "Pilchard", "Bass","Orange Roughy", 
        /// </summary>
        public string Species { get; set; } = "Mixed Fish";

        /// <summary>
        /// Gear description e.g on demersal trawler was hauled 3 before delivery
        /// </summary>
        public string GearDescription { get; set; } = "";
        
        /// <summary>
        /// Catch creation time
        /// </summary>
        public DateTime DateTicks { get; set; } = DateTime.Now;
        
        /// <summary>
        /// Catch count
        /// </summary>
        public int Count { get; set; }
        
        /// <summary>
        /// Symbol, for making it quick for users to plot more : $£!€#
        /// </summary>
        public string Description { get; set; } = "";
        
        /// <summary>
        /// Globally unique idenitifier, can be used to identify the catch location for trip-chains
        /// </summary>
        public string GUID { get; set; } = Guid.NewGuid().ToString();
    }

    /// <summary>
    /// CSV Log object, this object DOESNOT get stored in the datbase, it is used to write a CSV for easy export or import into other software formats
    /// </summary>
    public class CSVLogs
    {
        /// <summary>
        /// Log Name
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// Logs district
        /// </summary>
        public string District { get; set; } = "";

        /// <summary>
        /// Log Creation time
        /// </summary>
        public DateTime DateTicks { get; set; }

        /// <summary>
        /// Log Tags, single string, space delimited
        /// </summary>
        public string Tags { get; set; } = "";

        /// <summary>
        /// Location latitude
        /// </summary>
        public double? Lat { get; set; }  = 0;
        
        /// <summary>
        /// Location Longitude
        /// </summary>
        public double? Lng { get; set; } = 0;
        /// <summary>
        /// Weather Metat json
        /// </summary>
        public string Weather { get; set; }  = "";

        /// <summary>
        /// Body free form text
        /// </summary>
        public string TextBody { get; set; } = "";

        /// <summary>
        /// Catch Name aka Vessel name
        /// </summary>
        public string CatchName { get; set; } = "";

        /// <summary>
        /// Catch type e.g trawler or market
        /// </summary>
        public string CatchType { get; set; } = "";

        /// <summary>
        /// Catch count
        /// </summary>
        public int CatchCount { get; set; }

        /// <summary>
        /// Catch unit to measure
        /// </summary>
        public string CatchUnit { get; set; } = "";

        /// <summary>
        /// Catch wind at the time the entry was logged
        /// </summary>
        public double Wind { get; set; }

        /// <summary>
        /// Catch description (its similar to the tags)
        /// </summary>
        public string CatchDescription { get; set; } = "";
    }

    /// <summary>
    /// Not a database table; groups MBTileMaps entries that carry the settings a recommendation
    /// list wants applied.
    /// </summary>
    public class MapRecommendationLists
    {
        /// <summary>
        /// List name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Lis of map configuarations, each contaisnign a map and its default values
        /// </summary>
        public List<MBTileMaps> MapConfigurations { get; set; }

        /// <summary>
        /// List Description
        /// </summary>
        public string Description { get; set; }
    }
    /// <summary>
    /// Represents a grouping of maps in the MBTile configuration
    /// </summary>
    public class MapGrouping : List<MBTileMaps>
    {
        /// <summary>
        /// Name is returned by ToString, which is what a list header displays when it binds to the
        /// group.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Holds the same list passed to the base constructor, so this and the group's own items
        /// start with the same maps; later changes to the group through List methods do not reach
        /// this reference.
        /// </summary>
        public List<MBTileMaps> Maps { get; private set; }

        /// <summary>
        /// Groups start expanded. The setter raises no change notification, so bound views do not
        /// see later changes.
        /// </summary>
        private bool _isExpanded = true;

        /// <summary>
        /// The base List is filled from maps, so the group itself can be enumerated as its maps.
        /// </summary>
        public MapGrouping(string name, List<MBTileMaps> maps) : base(maps)
        {
            Name = name;
            Maps = maps;
        }
        public override string ToString()
        {
            return Name;
        }
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if(_isExpanded != value)
                {
                    _isExpanded = value;
                }
            }
        }
    }
    /// <summary>
    /// mbtile maps object implementation
    /// </summary>
    public class MBTileMaps()
    {
        /// <summary>
        /// mbtile Local primary key
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int LocalId { get; set; }

        /// <summary>
        /// Map name
        /// </summary>
        [MaxLength(255)]
        public string Name { get; set; } = "N/A";

        /// <summary>
        /// Map File Name
        /// </summary>
        [MaxLength(255)]
        public string FileName { get; set; } = "N/A";

        /// <summary>
        /// Tags for map description
        /// </summary>
        [MaxLength(1024)]
        public string Tags { get; set; } = "";

        /// <summary>
        /// Map image thumbnail filename
        /// </summary>
        [MaxLength(255)]
        public string ImageFileName { get; set; } = "N/A";  

        /// <summary>
        /// Map description
        /// </summary>
        [MaxLength(255)]
        public string Description { get; set; } = "N/A";

        /// <summary>
        /// Map file cloud server url
        /// </summary>
        [MaxLength(255)]
        public string URL { get; set; } = "N/A";

        /// <summary>
        /// S3KEY 256x256 image on cloud server (for more mapping later)
        /// </summary>
        [MaxLength(255)]
        public string SmallImagePreviewS3Key { get; set; }
        /// <summary>
        /// S3KEY 512x512 image on cloud server (for more mapping later)
        /// </summary>
        [MaxLength(255)]
        public string MediumImagePreviewS3Key { get; set; }
        /// <summary>
        /// S3KEY 1024x1024 image on cloud server (for more mapping later)
        /// </summary>
        [MaxLength(255)]
        public string LargeImagePreviewS3Key { get; set; }

        /// <summary>
        /// File size
        /// </summary>
        [MaxLength(255)]
        public string Size { get; set; } = "N/A";


        /// <summary>
        /// Map grouping e.g "United Kingdom"
        /// </summary>
        [MaxLength(255)]
        public string Grouping { get; set; } = "Custom";

        /// <summary>
        /// map DISTRICT FIELD
        /// </summary>
        [MaxLength(255)]
        public string District { get; set; } = "Custom";

        /// <summary>
        /// Mapl license notice
        /// </summary>
        [MaxLength(255)]
        public string LicenseNotice { get; set; } = "N/A";

        /// <summary>
        /// if the mpa is downloaded or not
        /// </summary>
        public bool Downloaded { get; set; }

        /// <summary>
        /// if the user sets the property in recommended lists or the app suggests it
        /// </summary>
        public bool RecommendedDownload { get; set; }

        /// <summary>
        /// If the map should be loaded on the map upon start
        /// </summary>
        public bool LoadOnMap { get; set; }

        /// <summary>
        /// If the map is downloaded this shows the progress 
        /// </summary>
        public int PercentDownloaded { get; set; }

        /// <summary>
        /// Map opacity value
        /// </summary>
        public double MapOpacity { get; set; } = 40;

        /// <summary>
        /// Metadata node for cloud sync
        /// </summary>
        public int MetadataVersion { get; set; } = 0;

        /// <summary>
        /// priority order for tyle blending
        /// </summary>
        public int Priority { get; set; } = 99;
        
        /// <summary>
        /// Unqiue map key
        /// </summary>
        [MaxLength(64)]
        public string GUID { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        ///  Downloaded Time
        /// </summary>
        public DateTime DownloadedTime { get; set; } = DateTime.Now;

        /// <summary>
        /// Creation time of map file - if provided with map from cloud site
        /// </summary>
        public DateTime ImageCreationDateTime { get; set; } = DateTime.UtcNow.Subtract(TimeSpan.FromDays(365));

        //Used to store TideHeight from NMEA messages
        public float TideHeight { get; set; } = 0;

        /// <summary>
        /// Folder the map's file is kept in
        /// </summary>
        [MaxLength(1024)]
        public string LocalPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrideZa");

        /// <summary>
        /// Set while a redownload of the overlay runs, with its start time and whether it failed
        /// </summary>
        public bool IsDownloading { get; set; }
        public DateTime DateofDownload { get; set; }
        public bool ErrorDownloading { get; set; }


        /// <summary>
        /// outputs a fielded string used for debugging
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Each field goes on its own line, in the order shown, for debug output.
            return $"{Name}, \n{Grouping}, \n{Description}, \n{LoadOnMap}, \n{FileName}, \n{Size}";
        }

        /// <summary>
        /// clones the object
        /// </summary>
        /// <returns></returns>
        public MBTileMaps Clone()
        {
            // Copies every stored field except TideHeight and ImageCreationDateTime, which take
            // the constructor defaults (zero and one year before now). Any new field must be added
            // here or the clone will lose it.
            return new MBTileMaps
            {
                LocalId = LocalId,
                Name = Name,
                FileName = FileName,
                Description = Description,
                URL = URL,
                Size = Size,
                Grouping = Grouping,
                MapOpacity = MapOpacity,
                Downloaded = Downloaded,
                LoadOnMap = LoadOnMap,
                PercentDownloaded = PercentDownloaded,
                Priority = Priority,
                GUID = GUID,
                LicenseNotice = LicenseNotice,
                ImageFileName = ImageFileName,
                SmallImagePreviewS3Key = SmallImagePreviewS3Key,
                MediumImagePreviewS3Key = MediumImagePreviewS3Key,
                LargeImagePreviewS3Key = LargeImagePreviewS3Key,
                DownloadedTime = DownloadedTime,
                RecommendedDownload = RecommendedDownload,
                District = District,
                MetadataVersion = MetadataVersion,
                Tags = Tags,
                LocalPath = LocalPath,
                IsDownloading = IsDownloading,
                DateofDownload = DateofDownload,
                ErrorDownloading = ErrorDownloading,

            };
        }

        /// <summary>
        /// applies recommended settings (opacity, load on map when downloaded, priority) to this map
        /// </summary>
        /// <param name="newSettings"></param>
        /// <returns></returns>
        public MBTileMaps LoadRecomendations(MBTileMaps newSettings)
        {
            // Opacity and priority are always taken from the recommendation, whatever state the
            // map is in.
            MapOpacity = newSettings.MapOpacity;

            // LoadOnMap is only taken over for maps already on the device, so a recommendation
            // cannot mark a missing file to be loaded.
            if (Downloaded)
            {
                LoadOnMap = newSettings.LoadOnMap;
            }
            
            Priority = newSettings.Priority;
            // Returns the same instance that was changed, not a copy, so calls can be chained.
            return this;
        }
    }

    /// <summary>
    /// Sends an update from the GPS device for where the vessel is
    /// </summary>
    public class LocationMessage(Position value) : ValueChangedMessage<Position>(value)
    {
    }

    /// <summary>
    /// Sends an update from the Tide station info in the App
    /// </summary>
    /// <param name="value"></param>
    public class TideStationMessage(string value) : ValueChangedMessage<string>(value)
    {
    }

    /// <summary>
    /// Sends a tuple containing the uniuqe catch locality ID and position the TUPLE FORMAT - (string, Position)
    /// </summary>
    /// <param name="value"></param>
    public class CatchLocationMessage(ValueTuple<string,Position> value) : ValueChangedMessage<ValueTuple<string, Position>>(value)
    {
    }
}
