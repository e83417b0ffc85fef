/*
 * Holds the state behind the map page: the settings record, log time filter, search-grid inputs,
 * boundary readouts, AIS targets and chart overlay lists, plus commands that explain each
 * on-screen readout in an alert. The constructor starts LoadSettings without awaiting it.
 * LoadSettings reads the settings record from the datastore, publishes it as both settings and
 * App.AppSettings, and asks the weather service to update log weather. SaveSettings writes the
 * record back. Track lines are inserted or updated according to LocalId, maps are downloaded
 * through the shared AWS service, and SearchGrid finds a grid cell polygon by its label and, for
 * coded grids, its color. The smaller types below carry boundary text, AIS target state and
 * MBTiles chart data.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using BrideZa.Models;
using BrideZa.Services;
using BrideZa.Views;
using Microsoft.Maui.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.Net.Http;
using Mapsui.UI.Maui;
using Mapsui.UI.Objects;
using Mapsui.Projections;
using Mapsui.Extensions;
using Mapsui.Layers;
using System.Linq;
using Mapsui.UI.Maui.Extensions;
using Mapsui.Nts.Extensions;
using Mapsui.Styles;
using Newtonsoft.Json.Linq;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Platform;
using Microsoft.Maui.ApplicationModel;
using System.Timers;

namespace BrideZa.ViewModels
{
    public class MapViewModel : BaseViewModel
    {
        public ISQLiteDatastore datastore;

        /// <summary>
        /// Starts at 1. Its setter raises a change only for TideOverlayBounds, the combined string,
        /// and not for this property.
        /// </summary>
        private double _tideOverlayVertical = 1;
        public double TideOverlayVertical
        {
            get { return _tideOverlayVertical; }
            set
            {
                _tideOverlayVertical = value;
                OnPropertyChanged(nameof(TideOverlayBounds));
            }
        }

        private double _tideOverlayHorizontal;
        public double TideOverlayHorizontal
        {
            get { return _tideOverlayHorizontal; }
            set
            {
                _tideOverlayHorizontal = value;
                OnPropertyChanged(nameof(TideOverlayBounds));
            }
        }

        public string TideOverlayBounds
        {
            get
            {
                // Gives the horizontal and vertical positions followed by the fixed values .5 and
                // .25: the defaults 0 and 1 give "0, 1,.5,.25".
                return $"{TideOverlayHorizontal}, {TideOverlayVertical},.5,.25";
            }
        }

        private Settings _settings;
        /// <summary>
        /// Null until LoadSettings completes, and afterwards the same object as App.AppSettings, so
        /// edits through either one are seen by both.
        /// </summary>
        public Settings settings
        {
            get { return _settings; }
            set
            {
                _settings = value;
                OnPropertyChanged(nameof(settings));
            }
        }

        private bool _onlyShowLogsWCatches;
        public bool OnlyShowLogsWCatches
        {
            get { return _onlyShowLogsWCatches; }
            set
            {
                _onlyShowLogsWCatches = value;
                OnPropertyChanged(nameof(OnlyShowLogsWCatches));
            }
        }

        private double _accuracy;
        public double Accuracy
        {
            get { return _accuracy; }
            set
            {
                _accuracy = value;
                OnPropertyChanged(nameof(Accuracy));
            }
        }


        /// <summary>
        /// These are expression-bodied, so each read of one of these properties builds a new
        /// Command.
        /// </summary>
        public ICommand LocationClickedCommand => new Command(LocationClicked);
        public ICommand CompassClickedCommand => new Command(CompassClicked);
        public ICommand BoundaryClickedCommand => new Command(BoundaryClicked);
        public ICommand SpeedClickedCommand => new Command(SpeedClicked);

        /// <summary>
        /// LoadSettings sets both bounds again from the current time each time it runs.
        /// </summary>
        private DateTime _logstarttime = DateTime.Now.AddDays(-7);
        public DateTime LogStartTimeFilter
        {
            get { return _logstarttime; }
            set
            {
                _logstarttime = value;
                OnPropertyChanged(nameof(LogStartTimeFilter));
            }
        }

        private DateTime _logendtime = DateTime.Now.AddDays(7);
        public DateTime LogEndTimeFilter
        {
            get { return _logendtime; }
            set
            {
                _logendtime = value;
                OnPropertyChanged(nameof(LogEndTimeFilter));
            }
        }


        private ObservableCollection<Notification> _NotificationList = new ObservableCollection<Notification>();
        public ObservableCollection<Notification> NotificationList
        {
            get { return _NotificationList; }
            set
            {
                _NotificationList = value;
                OnPropertyChanged(nameof(NotificationList));
            }
        }

        private double _depth ;

        public double Depth
        {
            get { return _depth; }
            set
            { 
                _depth = value;
                OnPropertyChanged(nameof(Depth));
            }
        }


        ObservableCollection<string> gridOptions = new ObservableCollection<string> { "None", "Nushagak", "Egegik", "Naknek/Kvichak", "Ugashik", "Togiak", "Copper River" };

        public ObservableCollection<string> GridOptions
        {
            get { return gridOptions; }
            set
            {
                gridOptions = value;
                OnPropertyChanged(nameof(GridOptions));
            }
        }

        /// <summary>
        /// Filled in the constructor with the keys of App.LocationSharing.ColorListCodes;
        /// SearchGrid looks SearchGridColor up in the same dictionary.
        /// </summary>
        ObservableCollection<string> colorList = new ObservableCollection<string> { };

        public ObservableCollection<string> ColorList
        {
            get { return colorList; }
            set
            {
                colorList = value;
                OnPropertyChanged(nameof(ColorList));
            }
        }
        string searchGridLabel;

        public string SearchGridLabel
        {
            get { return searchGridLabel; }
            set
            {
                searchGridLabel = value;
                OnPropertyChanged(nameof(SearchGridLabel));
            }
        }
        string searchGridColor;

        public string SearchGridColor
        {
            get { return searchGridColor; }
            set
            {
                searchGridColor = value;
                OnPropertyChanged(nameof(SearchGridColor));
            }
        }

        /// <summary>
        /// Distance to the nearest boundary and its name, shown on the map; MapPage writes them.
        /// </summary>
        public BoundaryDistanceInfo slider { get; } = new BoundaryDistanceInfo();
        public BoundaryDistanceInfo inlandSlider { get; } = new BoundaryDistanceInfo();

        public List<ObservableAISTarget> AISList = new List<ObservableAISTarget>();
        public bool HasChanged;
        public bool ClassUpdateRequiresRestart;
        public bool IsInBackground;
        public int closestZ;

        /// <summary>
        /// MBTiles chart overlays and chart sets for MapPage's layer loading, and the factory that
        /// makes their layers; nothing fills the lists yet.
        /// </summary>
        public List<MbTilesOverlay> mbTileMaps = new List<MbTilesOverlay>();
        public List<ChartSet> chartlist = new List<ChartSet>();
        public MbTilesLayerFactory mapView = new MbTilesLayerFactory();

        List<string> baseMapOptions = new List<string>() { "Satellite","NOAA", "Streets"};
        public List<string> BaseMapOptions
        {
            get { return baseMapOptions; }
        }

        bool _loadingSettings = false;
        public MapViewModel(ISQLiteDatastore _datastore)
        {
            datastore = _datastore;
            Title = "Navigation";
            // Not awaited, so the constructor returns before the settings arrive and settings
            // stays null until GetSetting completes.
            LoadSettings();
            loadColors();
            
        }

        private void loadColors()
        { 
            // Adds the keys in the dictionary's enumeration order.
            foreach (var color in App.LocationSharing.ColorListCodes.Keys)
            {
                ColorList.Add(color);
            }
        }

        public async Task LoadSettings()
        {
            // A second call made while one is running waits 400 ms and returns without loading; it
            // doesn't wait for the first call to finish.
            if (_loadingSettings)
            {
                await Task.Delay(400);
                return;
            }
            _loadingSettings = true;
            LogEndTimeFilter = DateTime.Now;
            LogStartTimeFilter = DateTime.Now.AddDays(-7);
            var result = await this.datastore.GetSetting(1);
            // One assignment chain publishes the fetched record to both App.AppSettings and
            // settings.
            App.AppSettings = settings = result;
            App.WeatherService.UpdateLogWeather();
            // Clears the guard so that later calls load again.
            _loadingSettings = false;
        }
        /// <summary>
        /// Raises the change first so bindings refresh before the write. It is async void, so
        /// callers can't await the save.
        /// </summary>
        public async void SaveSettings()
        {
            OnPropertyChanged(nameof(settings));
            await datastore.UpdateSetting(settings);
        }

        public ICommand OpenWebCommand { get; }
        private void LocationClicked()
        {
            // Multiplies Accuracy by 3.28084 feet per metre and rounds to whole feet: 5 becomes
            // 16.4, shown as 16ft.
            Application.Current.MainPage.DisplayAlert("Location", $"Accuracy: {Math.Round(Accuracy*3.28084, 0)}ft", "Ok");
        }
        private void BoundaryClicked()
        {
            Application.Current.MainPage.DisplayAlert("Boundary", $"Distance to the nearest configured boundary enabled on Boundaries tab.\n\nChange from Miles to feet can be configured on Settings page.\n\nMay be a slight percentage different from other navigation systems based on curvature of the Earth assumptions.", "Ok");
        }

        public void SettingsUpdated()
        {
            // Lets code that changed the contents of settings refresh the bindings without
            // replacing the object.
            OnPropertyChanged(nameof(settings));
        }
        private void SpeedClicked()
        {
            Application.Current.MainPage.DisplayAlert("Speed", $"Speed of device.", "Ok");
        }

        private void CompassClicked()
        {
            Application.Current.MainPage.DisplayAlert("Compass", $"Compass heading of the device.\n\nTo increase accuracy rotate device while following a figure eight pattern.", "Ok");
        }

        public async void SaveTrackLine(TrackLines lines)
        {
            // A LocalId of 0 marks a track line that isn't stored yet, so it is added; any other
            // value updates the stored row.
            if(lines.LocalId == 0)
            {
                await datastore.AddTrackLine(lines);
            }else
            {
                await datastore.UpdateTrackLine(lines);
            }
        }

        /// <summary>
        /// Starts the map's download from the maps bucket into MyDocuments/BrideZa, as the Offline
        /// Maps tab does; progress arrives through the AWS service's DownloadStatusHandler. False
        /// when offline, with an alert only if showAlerts is set.
        /// </summary>
        public async Task<bool> DownloadMap(MBTileMaps map, bool showAlerts)
        {
            var awsService = App.GlobalAWSService;
            // Checked before touching the file system, so nothing is created when offline.
            if (awsService == null || !awsService.InternetCheck())
            {
                if (showAlerts)
                {
                    await Application.Current.MainPage.DisplayAlert("Connection Error", "Unable to connect to the internet. Please check your connection or try to restart the app.", "Ok");
                }
                return false;
            }
            string mapFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrideZa");
            // Creates the folder when it is missing and leaves an existing one as it is.
            System.IO.Directory.CreateDirectory(mapFolder);
            // The task is discarded, so the method returns as soon as the download starts. True
            // means started, not finished, and download errors don't reach the caller.
            _ = awsService.DownloadGenericS3File("available_maps/" + map.FileName, System.IO.Path.Combine(mapFolder, map.FileName), App.ConstantsVar.MapsBucket, null, map);
            return true;
        }

        public async Task<IEnumerable<TrackLines>> LoadTrackLines()
        {
            var data = await datastore.GetTrackLines();
            return data;
        }

        public IList<Mapsui.UI.Maui.Position> SearchGrid(IList<Drawable> drawables)
        {
            // SearchGridLabel and settings must be set, because this runs outside the try blocks.
            var grid = SearchGridLabel.Trim().ToUpper();
            // A label of " a12 " becomes "A12"; with IncludeColorLabelonGrid the search text is
            // SearchGridColor, a space, then "A12".
            if(settings.IncludeColorLabelonGrid)
            {
                grid = SearchGridColor + " " + grid;
            }
            foreach (var drawable in drawables)
            {
                try
                {
                    // Only drawables tagged GridLine are examined. A drawable whose tag isn't a
                    // string makes the cast fail, and the outer catch skips it.
                    if ((string)drawable.Tag == "GridLine")
                    {
                        var styles = drawable.Feature.Styles;
                        foreach (var s in styles)
                        {
                            var style = (Mapsui.Styles.Style)s;
                            try
                            {
                                // Requires an exact type match, so subclasses of LabelStyle are
                                // skipped.
                                if ((typeof(LabelStyle)) == style.GetType())
                                {
                                    var TrackColor = ((LabelStyle)style).ForeColor;
                                    var color = settings.CodedGrid ? App.LocationSharing.ColorListCodes[SearchGridColor] : null; // uncoded cells are found by label alone
                                    // Joins the label color's A, B, G and R channels with commas,
                                    // e.g. 255,0,128,64, which is the form compared against the
                                    // ColorListCodes value.
                                    var color1 = TrackColor.A.ToString() + "," + TrackColor.B.ToString() + "," + TrackColor.G.ToString() + "," + TrackColor.R.ToString();
                                    // Takes the drawn label text, trimmed. The comparison is exact
                                    // and case-sensitive, and only the search text was uppercased.
                                    var gridapi = ((LabelStyle)style).GetLabelText(((Mapsui.IFeature)drawable.Feature)).Trim();
                                    if (settings.CodedGrid)
                                    {
                                        // Coded grids need both the label and the color to match.
                                        // A color name missing from ColorListCodes throws above,
                                        // inside the try, and matches nothing.
                                        if (gridapi == grid && color == color1)
                                        {
                                            // The first match wins. A matching drawable that isn't
                                            // a Polygon throws here, and the search moves on.
                                            return ((Mapsui.UI.Maui.Polygon)drawable).Positions;
                                        }
                                    }
                                    else
                                    {
                                        if (gridapi == grid )
                                        {
                                            return ((Mapsui.UI.Maui.Polygon)drawable).Positions;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {

                            }
                        }

                    }
                }
                catch (Exception ex)
                {

                }
            }
            // Returns null when no cell matched.
            return null;
        }
    }

    /// <summary>
    /// A boundary distance and the name of the closest line, as text for the map's display.
    /// </summary>
    public class BoundaryDistanceInfo : BaseViewModel
    {
        /// <summary>
        /// This text is shown until a distance is written.
        /// </summary>
        string distToLines = "--.-";
        public string DistToLines
        {
            get { return distToLines; }
            set { SetProperty(ref distToLines, value); }
        }

        string closestLine = "";
        public string ClosestLine
        {
            get { return closestLine; }
            set { SetProperty(ref closestLine, value); }
        }
    }

    /// <summary>
    /// An AIS target seen on the map: its MMSI, the command that adopts it as the user's vessel and
    /// the callout state.
    /// </summary>
    public class ObservableAISTarget : BaseViewModel
    {
        public string MMSI { get; }
        public ICommand RemoveTarget { get; }
        /// <summary>
        /// Created with default settings and not started here.
        /// </summary>
        public System.Timers.Timer CalloutTimer { get; } = new System.Timers.Timer();

        bool calloutIsDisplayed;
        public bool CalloutIsDisplayed
        {
            get { return calloutIsDisplayed; }
            set { SetProperty(ref calloutIsDisplayed, value); }
        }

        public ObservableAISTarget(LocationResponseMessage response, ICommand removeTarget)
        {
            MMSI = response.MMSI;
            RemoveTarget = removeTarget;
        }
    }

    /// <summary>
    /// A chart overlay read from an .mbtiles file, with its draw priority and the layer made from
    /// it.
    /// </summary>
    public class MbTilesOverlay
    {
        public int Priority { get; set; }
        public string Provider { get; set; } = "mbtiles";
        public string FriendlyName { get; set; }
        public string StylesStorageKey { get; set; }
        public bool IsMapInfoLayer { get; set; }
        public bool Error { get; set; }
        public Mapsui.Tiling.Layers.TileLayer TileLayer { get; set; }
        public MbTilesConnection Connection { get; set; }
    }

    /// <summary>
    /// The SQLite connection string of an .mbtiles file.
    /// </summary>
    public class MbTilesConnection
    {
        public SQLite.SQLiteConnectionString ConnectionString { get; }

        public MbTilesConnection(string path)
        {
            ConnectionString = new SQLite.SQLiteConnectionString(path, true);
        }

        /// <summary>
        /// The file's metadata table, as rows of "name" and "value".
        /// </summary>
        public async Task<System.Data.DataTable> GetMetadataAsync()
        {
            // Opens a new connection for each call and closes it once the rows are read, so no
            // connection stays open between calls.
            var connection = new SQLite.SQLiteAsyncConnection(ConnectionString);
            var rows = await connection.QueryAsync<MetadataRow>("SELECT name, value FROM metadata");
            await connection.CloseAsync();
            // Builds two untyped columns named like the query's. An empty metadata table gives a
            // table with the columns and no rows.
            var table = new System.Data.DataTable();
            table.Columns.Add("name");
            table.Columns.Add("value");
            foreach (var row in rows)
            {
                table.Rows.Add(row.name, row.value);
            }
            return table;
        }

        /// <summary>
        /// The property names match the selected column names, which is how the query maps each row
        /// onto this class.
        /// </summary>
        class MetadataRow
        {
            public string name { get; set; }
            public string value { get; set; }
        }
    }

    /// <summary>
    /// Makes tile layers from .mbtiles files. Vector tiles are not drawn here: no layer is made,
    /// which MapPage counts as an error.
    /// </summary>
    public class MbTilesLayerFactory
    {
        public Mapsui.Tiling.Layers.TileLayer CreateMbTilesTileLayer(MbTilesConnection connection)
        {
            // Wraps a BruTile MBTiles tile source for the file in a Mapsui tile layer.
            return new Mapsui.Tiling.Layers.TileLayer(new BruTile.MbTiles.MbTilesTileSource(connection.ConnectionString));
        }

        public Mapsui.Tiling.Layers.TileLayer CreateVectorTileMbTilesLayer(string styleFile)
        {
            return null;
        }
    }

    /// <summary>
    /// A chart with one map per zoom level; SetMap records a file designation for a level.
    /// </summary>
    public class ChartSet
    {
        public string Name { get; set; }
        public Dictionary<int, ChartLevel> Maps { get; } = new Dictionary<int, ChartLevel>();
        public Dictionary<int, int?> Designations { get; } = new Dictionary<int, int?>();

        public string GetFile(int level)
        {
            // Returns null for a level that has no map.
            return Maps.TryGetValue(level, out var map) ? map.FilePath : null;
        }

        public void SetMap(int level, int? designation, bool refresh)
        {
            // Overwrites any earlier designation for the level, null included; Maps is left
            // unchanged.
            Designations[level] = designation;
        }
    }

    /// <summary>
    /// One zoom level of a chart: its file and layer.
    /// </summary>
    public class ChartLevel
    {
        public string FilePath { get; set; }
        public Mapsui.Tiling.Layers.TileLayer TileLayer { get; set; }

        /// <summary>
        /// Handler for the map's scale changes; the layer has no overscale behaviour here.
        /// </summary>
        public void Map_BruTilesOverscaleLayer(object sender, EventArgs e)
        {
        }
    }
}
