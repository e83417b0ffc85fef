/*
 * Holds the editable state of one LogEntry for a page: its catch list with per-type totals, opener
 * times, photos kept in a per-entry folder under MyDocuments, a chosen embedded icon, weather and
 * tide readouts, and a linked track line. Setup runs through the two-argument constructor,
 * Initialize or the string-valued ApplyQueryAttributes. Each of these loads the entry, creates its
 * folders and clears the updated flag. Each also starts getSettings, LoadAutoCompleteOptions and
 * LoadTrackLine as async void calls, so their results arrive later through property-change
 * notifications. Catch edits go through CatchChanged, which recomputes totals and queues a delayed
 * SaveLogEntry on the thread pool; SaveLogEntry folds the opener time-of-day fields back into the
 * entry's dates, then writes the entry and the last-used district to SqlDataStore. GetWeather and
 * LoadTideInfo fetch data on demand from the entry's coordinates and date.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using static System.Collections.Specialized.BitVector32;
using Mapsui;
using Mapsui.Extensions;
using BrideZa.Models;
using Newtonsoft.Json;
using Microsoft.Maui.Media;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace BrideZa.ViewModels
{
    public class EditLogEntryPageViewModel : BaseViewModel, IQueryAttributable
    {
        /// <summary>
        /// When true, GetWeather discards cached weather and fetches again even if the date still
        /// matches; nothing in this class sets it back to false.
        /// </summary>
        public bool LocationChanged;
        /// <summary>
        /// Set true by the LogEntryVar setter; every setup path clears it after assigning the
        /// entry, so it only reflects assignments made after setup.
        /// </summary>
        public bool updated;
        /// <summary>
        /// Decides between UpdateLogEntry and AddorUpdateLog in SaveLogEntry and lets getSettings
        /// prefill the district; SaveLogEntry clears it after its first insert.
        /// </summary>
        public bool IsNew;
        public Day _day = new Day();
        NoaaTideStations station = new NoaaTideStations();

        public LogEntry _logEntryVar = new LogEntry();
        public Settings settingsVar = new Settings();

        ObservableCollection<Catch> catchList = new ObservableCollection<Catch>();

        ObservableCollection<DisplayWeatherDictionary> displayWeatherList = new ObservableCollection<DisplayWeatherDictionary>();

        ObservableCollection<TidePrediction> tidePredictions = new ObservableCollection<TidePrediction>();

        TimeSpan openerStart;

        TimeSpan openerClose;

        TrackLines trackLine = new TrackLines();

        int totalDelivery = 0;

        int totalSets = 0;

        bool setsVisible = false;

        bool deliveriesVisible = false;

        ObservableCollection<LogIcons> icons = new ObservableCollection<LogIcons>();

        ObservableCollection<string> gearTypePredictions =
        new ObservableCollection<string>();
        /// <summary>
        /// Position of the entry's current icon among the matching icon resources in sorted order,
        /// set by LoadIconOptions; left unchanged when no resource matches.
        /// </summary>
        public int IconIndex = 0;

        public Day day
        {
            get => _day;
            set
            {
                _day = value;
                OnPropertyChanged();
            }
        }

        public NoaaTideStations Station
        {
            get => station;
            set
            {
                station = value;
                OnPropertyChanged();
            }

        }

        public LogEntry LogEntryVar
        {
            get => _logEntryVar;
            set
            {
                _logEntryVar = value;
                OnPropertyChanged();
                updated = true;
            }
        }

        /// <summary>
        /// Each read builds a fresh two-item collection; these strings must match the Type values
        /// CatchChanged sums, or a catch counts toward neither total.
        /// </summary>
        public ObservableCollection<string> CatchOptions
        {
            get
            {
                return ["Delivery", "Set"];
            }
        }

        public ObservableCollection<Catch> CatchList
        {
            get => catchList;
            set
            {
                catchList = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<DisplayWeatherDictionary> DisplayWeatherList
        {
            get => displayWeatherList;
            set
            {
                displayWeatherList = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<TidePrediction> TidePredictions
        {
            get => tidePredictions;
            set
            {
                tidePredictions = value;
                OnPropertyChanged();
            }
        }

        public TimeSpan OpenerStart
        {
            get => openerStart;
            set
            {
                openerStart = value;
                OnPropertyChanged();
            }
        }

        public TimeSpan OpenerClose
        {
            get => openerClose;
            set
            {
                openerClose = value;
                OnPropertyChanged();
            }
        }

        public int TotalDelivery
        {
            get => totalDelivery;
            set
            {
                totalDelivery = value;
                OnPropertyChanged();
            }
        }

        public int TotalSets
        {
            get => totalSets;
            set
            {
                totalSets = value;
                OnPropertyChanged();
            }
        }

        public bool SetsVisible
        {
            get => setsVisible;
            set
            {
                setsVisible = value;
                OnPropertyChanged();
            }
        }

        public TrackLines TrackLine
        {
            get => trackLine;
            set
            {
                trackLine = value;
                OnPropertyChanged();
            }
        }

        public bool DeliveriesVisible
        {
            get => deliveriesVisible;
            set
            {
                deliveriesVisible = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<LogIcons> Icons
        {
            get => icons;
            set
            {
                icons = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<string> GearTypePredictions
        {
            get
            {
                return gearTypePredictions;
            }
            set
            {
                gearTypePredictions = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Loads nothing; Initialize or ApplyQueryAttributes must run before the entry's data is
        /// usable.
        /// </summary>
        public EditLogEntryPageViewModel()
        {
        }

        /// <summary>
        /// LogEntryVar must be set before CreateDirectories because its GUID names the folders, and
        /// assigning it through the setter marks updated, hence the reset right after. The catch
        /// list goes into the field directly without notification, and totals stay at zero until
        /// CatchChanged runs.
        /// </summary>
        public EditLogEntryPageViewModel(LogEntry logEntry, bool isNew = false)
        {
            LogEntryVar = logEntry;
            CreateDirectories();
            updated = false;
            Title = LogEntryVar.Name;
            IsNew = isNew;
            catchList = new ObservableCollection<Catch>(logEntry.Catches);
            getSettings();
            LoadIconOptions();
            LoadAutoCompleteOptions();
            OpenerStart = LogEntryVar.OpenerStart.TimeOfDay;
            OpenerClose = LogEntryVar.OpenerEnd.TimeOfDay;
            if (LogEntryVar.TrackLineGUID != null)
            {
                LoadTrackLine(LogEntryVar.TrackLineGUID);
            }
        }

        /// <summary>
        /// Reads every stored log entry and collects each distinct non-empty gear description, in
        /// first-seen order, into GearTypePredictions. Names already present are kept, so repeated
        /// calls only add new ones. As async void it finishes after the caller returns, and its
        /// exceptions are not caught here.
        /// </summary>
        public async void LoadAutoCompleteOptions()
        {
            var logList = (List<LogEntry>)await SqlDataStore.GetLogEntries(null);
            foreach (var logEntry in logList)
            {
                foreach (var catchItem in logEntry.Catches)
                {
                    if (!GearTypePredictions.Contains(catchItem.GearDescription) && catchItem.GearDescription != "")
                    {
                        GearTypePredictions.Add(catchItem.GearDescription);
                    }
                }
            }
        }

        /// <summary>
        /// /// Code For Photos
        /// </summary>
        

        ObservableCollection<string> imageList = new ObservableCollection<string>();

        public ObservableCollection<string> ImageList
        { 
            get => imageList;
            set
            {
                imageList = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Rebuilds ImageList from the entry's Images folder, adding every file there by full path;
        /// if the folder is missing it is created and the list stays empty. Nothing inside awaits,
        /// so it runs to completion synchronously.
        /// </summary>
        public async void LoadPhotos()
        {
            ImageList.Clear();
            var appDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LogEntries/" + LogEntryVar.GUID + "/Images");
            if (!Directory.Exists(appDataDirectory))
            {
                Directory.CreateDirectory(appDataDirectory);
                return;
            }
            else
            {
                foreach (var file in Directory.EnumerateFiles(appDataDirectory))
                {
                    ImageList.Add(file);
                }
            }
        }

        /// <summary>
        /// Lets the user pick an existing photo through MediaPicker.PickPhotoAsync, copies it into
        /// the entry's Images folder and appends the copy's path to ImageList. A cancelled pick
        /// yields an empty name and adds nothing; unsupported-feature and permission errors are
        /// dropped silently, and other exceptions are only written to the console.
        /// </summary>
        public async Task TakePhotoAsync()
        {
            try
            {
                FileResult photo = await MediaPicker.PickPhotoAsync();
                string filename = await LoadPhotoAsync(photo);
                if (filename != "")
                { ImageList.Add(filename); }
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                // Feature is not supported on the device
            }
            catch (PermissionException pEx)
            {
                // Permissions not granted
            }
            catch (Exception ex)
            {
                Console.WriteLine($"CapturePhotoAsync THREW: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the empty string for a cancelled pick, otherwise the full path of the copy,
        /// which keeps the picker's file name. The Images folder has to exist already;
        /// CreateDirectories makes it during setup.
        /// </summary>
        async Task<string> LoadPhotoAsync(FileResult photo)
        {
            // canceled
            if (photo == null)
            {
                photo = null;
                return "";
            }
            // save the file into local storage
            var appDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LogEntries/" + LogEntryVar.GUID + "/Images");
            var newFile = Path.Combine(appDataDirectory, photo.FileName);

            using (var stream = await photo.OpenReadAsync())
            using (var newStream = File.OpenWrite(newFile))
                await stream.CopyToAsync(newStream);

            return newFile;
        }

        /// <summary>
        /// Creates LogEntries/{GUID} and its Images subfolder under MyDocuments.
        /// Directory.CreateDirectory does nothing for folders that already exist, so every setup
        /// path can call this again.
        /// </summary>
        private void CreateDirectories()
        {
            var appDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LogEntries");
            Directory.CreateDirectory(appDataDirectory + "/" + LogEntryVar.GUID);
            Directory.CreateDirectory(appDataDirectory + "/" + LogEntryVar.GUID + "/Images");
        }

        public void LoadIconOptions()
        {
            int i = 0;
            // Icons are embedded resources of this assembly; sorting the names first keeps the
            // index i, and so IconIndex, the same from run to run.
            var assembly = GetType().GetTypeInfo().Assembly;
            var list = new ObservableCollection<LogIcons>();
            var resourceNames = assembly.GetManifestResourceNames().ToList();
            resourceNames.Sort();
            foreach (var resourceName in resourceNames)
            {
                // Only resources whose name contains this prefix count, and i advances only for
                // them, so IconIndex is a position in Icons, not in the full resource list.
                if (resourceName.Contains("DrasaRo.Resources.Icons."))
                {
                    using Stream stream = assembly.GetManifestResourceStream(resourceName);
                    // Bytes are read once so the stream can be disposed at the end of this
                    // iteration; the ImageSource factory wraps them in a new MemoryStream each
                    // time the image is loaded.
                    var icon = stream.ToBytes();
                    var selected = false;
                    // Matching uses the full resource name, so the entry's IconSource must hold
                    // that exact string. Example: with three matching resources and the entry
                    // naming the second, that item is Selected and IconIndex becomes 1.
                    if (LogEntryVar.IconSource == resourceName)
                    {
                        selected = true;
                        IconIndex = i;
                    }

                    var iconItem = new LogIcons
                    {
                        Name = resourceName,
                        IconSource = ImageSource.FromStream(() => new MemoryStream(icon)),
                        Selected = selected,
                    };
                    list.Add(iconItem);
                    i++;
                }
            }
            // Replacing the whole collection raises one change notification instead of one per
            // added item.
            Icons = list;
        }

        /// <summary>
        /// Runs without being awaited, so the district from settings may overwrite a new entry's
        /// LogEntryVar.District after the rest of setup has already finished.
        /// </summary>
        async void getSettings()
        {
            settingsVar = await SqlDataStore.GetSetting(1);
            if (IsNew && settingsVar.LastAreaUsed != null)
            {
                LogEntryVar.District = settingsVar.LastAreaUsed;
                OnPropertyChanged(nameof(LogEntryVar));
            }
        }

        public async Task SaveLogEntry()
        {
            try
            {
                // Keeps the date part of each stored opener and adds the time of day edited in
                // OpenerStart or OpenerClose. Example: a stored start at 06:00 on some day with
                // OpenerStart set to 14:30 becomes 14:30 on that same day.
                var open1 = new DateTime(LogEntryVar.OpenerStart.Date.Ticks);
                LogEntryVar.OpenerStart = open1.Add(openerStart);

                var close1 = new DateTime(LogEntryVar.OpenerEnd.Date.Ticks);
                LogEntryVar.OpenerEnd = close1.Add(openerClose);

                // Catches are copied from the bound list so the stored entry matches what the page
                // shows.
                LogEntryVar.Catches = catchList.ToList();

                // An entry that is not new and has a positive LocalId is updated; anything else
                // goes through AddorUpdateLog, after which IsNew is cleared so later saves no
                // longer take that path on account of the flag.
                if (!IsNew && LogEntryVar.LocalId > 0)
                {
                    await SqlDataStore.UpdateLogEntry(LogEntryVar);
                }
                else
                {
                    await SqlDataStore.AddorUpdateLog(LogEntryVar);
                    IsNew = false;
                }

                // Save the lastarea used in settings

                if (!string.IsNullOrEmpty(LogEntryVar.District))
                {
                    settingsVar.LastAreaUsed = LogEntryVar.District;
                    await SqlDataStore.UpdateSetting(settingsVar);
                }
            }
            catch (Exception ex)
            {
                // The caller tells of the failure; the autosave's own catch drops it.
                throw;
            }
        }

        /// <summary>
        /// Same setup as the two-argument constructor, except that the catch list is set through
        /// the property and CatchChanged runs, so totals and visibility are computed at once and a
        /// delayed save is queued. Any exception is swallowed, leaving the remaining steps undone.
        /// </summary>
        public void Initialize(LogEntry logEntry, bool isNew)
        {
            try
            {
                LogEntryVar = logEntry;
                IsNew = isNew;
                CreateDirectories();
                updated = false;
                Title = LogEntryVar.Name;
                CatchList = new ObservableCollection<Catch>(logEntry.Catches);
                CatchChanged();
                getSettings();
                LoadIconOptions();
                LoadAutoCompleteOptions();
                OpenerStart = LogEntryVar.OpenerStart.TimeOfDay;
                OpenerClose = LogEntryVar.OpenerEnd.TimeOfDay;
                if (LogEntryVar.TrackLineGUID != null)
                {
                    LoadTrackLine(LogEntryVar.TrackLineGUID);
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Remove does nothing when the item is not in the list; CatchChanged still recomputes and
        /// queues a save.
        /// </summary>
        public void DeleteCatch(Catch catchItem)
        {
            CatchList.Remove(catchItem);
            CatchChanged();
        }

        /// <summary>
        /// Sums Count per Type: rows typed Delivery go to TotalDelivery, rows typed Set to
        /// TotalSets, any other type to neither. Example: Delivery 3, Set 2, Delivery 4 gives
        /// TotalDelivery 7 and TotalSets 2, so both sections are shown.
        /// </summary>
        public void CatchChanged()
        {
            // Raised by hand because editing items inside the collection does not replace the
            // CatchList property itself.
            OnPropertyChanged(nameof(CatchList));
            var deliveryCount = 0;
            var setCount = 0;
            foreach (var item in CatchList)
            {
                if (item.Type == "Delivery")
                {
                    deliveryCount = deliveryCount + item.Count;
                }
                if (item.Type == "Set")
                {
                    setCount = setCount + item.Count;
                }
                
            }
            TotalSets = setCount;
            TotalDelivery = deliveryCount;

            if (TotalSets > 0)
            {
                SetsVisible = true;
            }
            else
            {
                SetsVisible = false;
            }
            if (TotalDelivery >0)
            {
                DeliveriesVisible = true;
            }
            else
            {
                DeliveriesVisible = false;
            }

            // Copied here as well as in SaveLogEntry so the entry already holds the current
            // catches before the delayed save runs.
            LogEntryVar.Catches = catchList.ToList();

            // The save runs on the thread pool after 500 ms without blocking the caller; each call
            // queues its own save, none cancels an earlier one, and any failure is swallowed.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(500);
                    await SaveLogEntry();
                }
                catch (Exception ex)
                {

                }
            });
        }

        /// <summary>
        /// Fills day and DisplayWeatherList from the entry's weather, fetching historical weather
        /// for its coordinates and date when none is cached. Returns false without coordinates,
        /// when the service returns null, or when any step throws; returns true once the display
        /// list is built.
        /// </summary>
        public async Task<bool> GetWeather()
        {
            if (!LogEntryVar.Lat.HasValue || !LogEntryVar.Lng.HasValue)
                return false;
            try
            {
                if (LogEntryVar.Weather == null || LogEntryVar.Weather.days == null)
                {
                    var result = await App.WeatherService.GetHistoricalWeather((double)LogEntryVar.Lat, (double)LogEntryVar.Lng, LogEntryVar.DateTicks);
                    if (result != null)
                    {
                        try
                        {
                            // Remove(5) keeps the first five characters, e.g. "06:12:45" becomes
                            // "06:12"; a shorter string throws, and the method returns false
                            // before anything is stored.
                            result.days[0].sunrise = result.days[0].sunrise.Remove(5);
                            result.days[0].sunset = result.days[0].sunset.Remove(5);
                            day = result.days[0];
                            LogEntryVar.Weather = result;
                            // The store call is not awaited, so the write completes in the
                            // background and its outcome is not observed here.
                            SqlDataStore.AddorUpdateLog(LogEntryVar);

                        }
                        catch (Exception ex)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // The cache is stale when the first day's date string differs from the entry
                    // date formatted as yyyy-MM-dd, or when LocationChanged is set. The weather is
                    // then cleared and GetWeather starts again without being awaited, while this
                    // call carries on to the display step.
                    if (LogEntryVar.Weather.days[0].datetime != LogEntryVar.DateTicks.ToString("yyyy-MM-dd") 
                        || LocationChanged)
                    {
                        LogEntryVar.Weather = null;
                        GetWeather();
                        
                    }
                    else
                    {
                        day = LogEntryVar.Weather.days[0];
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            try
            {
                // Rows come from the first day only; units are appended as fixed text and no
                // values are converted.
                DisplayWeatherList.Clear();
                DisplayWeatherList.Add(new DisplayWeatherDictionary { WeatherDescriptor = "Temperature", WeatherValue = LogEntryVar.Weather.days[0].temp + "°F" });
                DisplayWeatherList.Add(new DisplayWeatherDictionary { WeatherDescriptor = "Feels like", WeatherValue = LogEntryVar.Weather.days[0].feelslike + "°F" });
                DisplayWeatherList.Add(new DisplayWeatherDictionary { WeatherDescriptor = "Low Temperature", WeatherValue = LogEntryVar.Weather.days[0].tempmin + "°F" });
                DisplayWeatherList.Add(new DisplayWeatherDictionary { WeatherDescriptor = "High Temperature", WeatherValue = LogEntryVar.Weather.days[0].tempmax + "°F" });
                DisplayWeatherList.Add(new DisplayWeatherDictionary { WeatherDescriptor = "Cloud Cover", WeatherValue = LogEntryVar.Weather.days[0].cloudcover + "%" });
                DisplayWeatherList.Add(new DisplayWeatherDictionary { WeatherDescriptor = "Wind speed", WeatherValue = LogEntryVar.Weather.days[0].windspeed + "Mph" });
                DisplayWeatherList.Add(new DisplayWeatherDictionary { WeatherDescriptor = "Wind Gusts", WeatherValue = LogEntryVar.Weather.days[0].windgust + "Mph" });
                DisplayWeatherList.Add(new DisplayWeatherDictionary { WeatherDescriptor = "Wind Direction", WeatherValue = LogEntryVar.Weather.days[0].winddir + "" });
                DisplayWeatherList.Add(new DisplayWeatherDictionary { WeatherDescriptor = "Precipitation", WeatherValue = LogEntryVar.Weather.days[0].precip + "in." });
                DisplayWeatherList.Add(new DisplayWeatherDictionary { WeatherDescriptor = "Sunrise", WeatherValue = LogEntryVar.Weather.days[0].sunrise.ToString() });
                DisplayWeatherList.Add(new DisplayWeatherDictionary { WeatherDescriptor = "Sunset", WeatherValue = LogEntryVar.Weather.days[0].sunset.ToString() });
                DisplayWeatherList.Add(new DisplayWeatherDictionary { WeatherDescriptor = "Pressure", WeatherValue = LogEntryVar.Weather.days[0].pressure + "mb" });
                DisplayWeatherList.Add(new DisplayWeatherDictionary { WeatherDescriptor = "Visibility", WeatherValue = LogEntryVar.Weather.days[0].visibility + " Miles" });
                day = LogEntryVar.Weather.days[0];
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Picks a tide station and loads its predictions for the entry's date into
        /// TidePredictions. A station saved on the entry wins; otherwise the nearest one from the
        /// area lookup around the entry's coordinates is used. Any failure, including an empty
        /// result where [0] throws, leaves TidePredictions as it was.
        /// </summary>
        public async Task LoadTideInfo()
        {
            try
            {
                if (LogEntryVar.TideStation != null)
                {
                    Station = (await SqlDataStore.GetTideStations("", LogEntryVar.TideStation)).ToList()[0];
                    var tideInfo = await App.TideAPI.GetStationTides(Station, LogEntryVar.DateTicks, LogEntryVar.DateTicks, true);
                    TidePredictions = new ObservableCollection<TidePrediction>(tideInfo);
                    return;
                }
                if (LogEntryVar.Lat.HasValue)
                {
                    if (LogEntryVar.Lng.HasValue)
                    {
                        var stationList = (await SqlDataStore.GetStationsInArea((Double)LogEntryVar.Lat, (Double)LogEntryVar.Lng, 1)).ToList();
                        foreach (var cur in stationList)
                        {
                            // MPoint takes X then Y, so longitude goes first, matching
                            // DistanceInKnots, which reads X as longitude and Y as latitude.
                            cur.Distance = DistanceInKnots(new MPoint(cur.lng, cur.lat), new MPoint((Double)LogEntryVar.Lng, (Double)LogEntryVar.Lat));
                        }
                        // Sorting by distance and taking the first gives the closest station;
                        // OrderBy is stable, so ties keep lookup order.
                        Station = stationList.OrderBy(e => e.Distance).ToList()[0];

                        var tideInfo = await App.TideAPI.GetStationTides(Station, LogEntryVar.DateTicks, LogEntryVar.DateTicks, true);
                        TidePredictions = new ObservableCollection<TidePrediction>(tideInfo);
                    }
                }
            }
            catch(Exception ex)
            {
                
            }
        }
        /// <summary>
        /// Flat-earth approximation: one degree of latitude counts as 10,000,000/90, about 111,111
        /// m, and longitude differences are scaled by the cosine of the mean latitude (the sum
        /// times π/360 gives that mean in radians). Metres times 1/1852 give nautical miles,
        /// rounded to one decimal. Example: points one degree of latitude apart give about 60.0; a
        /// null point keeps the 40,000,000 m default, 21598.3.
        /// </summary>
        public static double DistanceInKnots(MPoint pt1, MPoint pt2)
        {
            double d = 40000000.0; // a very large distance
            if (pt1 != null && pt2 != null) // if either point is null, the distance is large
            {
                double lat1sq = (pt1.Y - pt2.Y) * 10000000.0 / 90.0;
                lat1sq *= lat1sq;
                double lat2sq = (pt1.X - pt2.X) * (double)Math.Cos((double)((pt1.Y + pt2.Y) * Math.PI / 360.0)) * 10000000.0 / 90.0;
                lat2sq *= lat2sq;
                d = Math.Sqrt(lat1sq + lat2sq);
            }
            return Math.Round(d * 0.0005399568, 1);
        }

        /// <summary>
        /// As async void, TrackLine is replaced only when the lookup completes, after the caller
        /// has returned; a lookup error is not caught here.
        /// </summary>
        public async void LoadTrackLine(string guid)
        {
            TrackLine = await SqlDataStore.FindTrackline(guid);
        }

        /// <summary>
        /// Reads the URL-encoded JSON entry and the isNew flag from the query; a missing key
        /// throws, and isNew must parse as true or false, ignoring case. The remaining setup
        /// mirrors the constructor.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, string> query)
        {
            var logJson=HttpUtility.UrlDecode(query["logEntry"]);
            LogEntryVar=JsonConvert.DeserializeObject<LogEntry>(logJson);
            var isNewString = HttpUtility.UrlDecode(query["isNew"]);
            IsNew = bool.Parse(isNewString);
            CreateDirectories();
            updated = false;
            Title = LogEntryVar.Name;
            // Merges rather than replaces: a catch is added only if no item already in CatchList
            // has the same GUID, and existing items are never removed. Totals and visibility are
            // not recomputed here.
            foreach (var c in LogEntryVar.Catches)
            {
                bool found = true;
                foreach(var o in CatchList)
                {
                    if (o.GUID.Equals(c.GUID))
                    { found=false;}
                }
                if (found)
                {
                    CatchList.Add(c);
                }
            }
            
            getSettings();
            LoadIconOptions();
            LoadAutoCompleteOptions();
            OpenerStart = LogEntryVar.OpenerStart.TimeOfDay;
            OpenerClose = LogEntryVar.OpenerEnd.TimeOfDay;
            if (LogEntryVar.TrackLineGUID != null)
            {
                LoadTrackLine(LogEntryVar.TrackLineGUID);
            }
        }

        /// <summary>
        /// This object-valued overload is IQueryAttributable's member and does nothing; the
        /// string-valued overload above is a separate method.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
        }
    }
}
