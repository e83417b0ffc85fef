/*
 * A view model for a map download screen. It loads map records from the SQLite datastore into
 * _allItems and shows them in AvailableMapsList, either in full or filtered by district, image
 * date and tide height. The district choices and the tide slider range are built from the loaded
 * maps. It starts S3 downloads for chosen maps through IAWSInterface, follows their progress in
 * StatusEvents through the DownloadStatusHandler event subscribed in the constructor, and lets the
 * user stop a running download. IsBusy keeps a refresh and a load from overlapping, and the
 * app-wide DownloadingMapList and NotifiedDownloadList keep a map from being started twice or
 * announced twice.
 */
using BrideZa.Models;
using BrideZa.Services;
using BrideZa.Services.AWSServices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using System.IO;
namespace BrideZa.ViewModels
{
    public class NewItemViewModel : BaseViewModel
    {
        public string DiagnosticsLabel = string.Empty;
        /// <summary>
        /// Working list written by ApplyFilters, ResetFilters and MapsLoad; it holds either the
        /// filtered maps or the whole of _allItems.
        /// </summary>
        private List<MBTileMaps> Items = new List<MBTileMaps>();
        /// <summary>
        /// Unfiltered maps last read from the datastore; every filter, the district list and the
        /// tide range are built from this list.
        /// </summary>
        private List<MBTileMaps> _allItems = new List<MBTileMaps>();
        private string _districtFilter = "All Districts";
        /// <summary>
        /// Both date bounds are taken when the instance is created, so by default the range covers
        /// the last ten years up to that moment.
        /// </summary>
        private DateTime _fromDate = DateTime.Now.AddYears(-10);
        private DateTime _toDate = DateTime.Now;
        /// <summary>
        /// Starting tide filter bounds of 0 to 10, used until InitializeTideHeightRange replaces
        /// them with the range found in the data.
        /// </summary>
        private float _minTideHeightFilter = 0;
        private float _maxTideHeightFilter = 10;
        /// <summary>
        /// Widest tide range found in the loaded maps, rounded outward; ResetFilters copies it back
        /// into the filter bounds.
        /// </summary>
        private float _minAvailableTideHeight = 0;
        private float _maxAvailableTideHeight = 10;
        private bool _showOnlyHighTide = false;
        private bool _showOnlyLowTide = false;
        /// <summary>
        /// Chooses between the filtered and the full list in MapsLoad and ApplyFilters, and stops
        /// InitializeTideHeightRange from overwriting bounds the user has set.
        /// </summary>
        private bool _filtersApplied = false;
        private ObservableCollection<DownloadStatusEvent> _statusEvents;
        private ObservableCollection<string> _districtOptions = new ObservableCollection<string>();

        /// <summary>
        /// One row per map name, showing download progress; the rows are added and updated by
        /// DownloadStatusUpdated, and TappedDownload and UpdatedDownloadStatus replace them.
        /// </summary>
        public ObservableCollection<DownloadStatusEvent> StatusEvents
        {
            get { return _statusEvents; }
            set { _statusEvents = value; OnPropertyChanged(nameof(StatusEvents)); }
        }

        public IDownloader FileDownloader = DependencyService.Get<IDownloader>();
        private string text, description;
        private int mapDownloadcounter;
        private BrideZa.Models.Settings SettingsVar;
        public List<MBTileMaps> maplist;

        ObservableCollection<MBTileMaps> _availableMapsList = new ObservableCollection<MBTileMaps>();
        /// <summary>
        /// "All Districts" is the value that turns district filtering off; an empty value does the
        /// same.
        /// </summary>
        public string DistrictFilter 
        { 
            get { return _districtFilter; } 
            set { _districtFilter = value; OnPropertyChanged(nameof(DistrictFilter)); } 
        }
        
        public DateTime FromDate 
        { 
            get { return _fromDate; } 
            set { _fromDate = value; OnPropertyChanged(nameof(FromDate)); } 
        }
        
        public DateTime ToDate 
        { 
            get { return _toDate; } 
            set { _toDate = value; OnPropertyChanged(nameof(ToDate)); } 
        }
        
        public float MinTideHeightFilter 
        { 
            get { return _minTideHeightFilter; } 
            set { _minTideHeightFilter = value; OnPropertyChanged(nameof(MinTideHeightFilter)); } 
        }
        
        public float MaxTideHeightFilter 
        { 
            get { return _maxTideHeightFilter; } 
            set { _maxTideHeightFilter = value; OnPropertyChanged(nameof(MaxTideHeightFilter)); } 
        }
        
        public float MinAvailableTideHeight 
        { 
            get { return _minAvailableTideHeight; } 
            set { _minAvailableTideHeight = value; OnPropertyChanged(nameof(MinAvailableTideHeight)); } 
        }
        
        public float MaxAvailableTideHeight 
        { 
            get { return _maxAvailableTideHeight; } 
            set { _maxAvailableTideHeight = value; OnPropertyChanged(nameof(MaxAvailableTideHeight)); } 
        }
        
        public bool ShowOnlyHighTide 
        { 
            get { return _showOnlyHighTide; } 
            set { _showOnlyHighTide = value; OnPropertyChanged(nameof(ShowOnlyHighTide)); } 
        }
        
        public bool ShowOnlyLowTide 
        { 
            get { return _showOnlyLowTide; } 
            set { _showOnlyLowTide = value; OnPropertyChanged(nameof(ShowOnlyLowTide)); } 
        }
        
        public bool FiltersApplied 
        { 
            get { return _filtersApplied; } 
            set { _filtersApplied = value; OnPropertyChanged(nameof(FiltersApplied)); } 
        }
        
        public ObservableCollection<string> DistrictOptions 
        { 
            get { return _districtOptions; } 
            set { _districtOptions = value; OnPropertyChanged(nameof(DistrictOptions)); } 
        }
        
        /// <summary>
        /// The collection is swapped for a new one instead of edited in place, so the setter's
        /// change notice is what makes a bound list show the new maps.
        /// </summary>
        public ObservableCollection<MBTileMaps> AvailableMapsList 
        { 
            get { return _availableMapsList; } 
            set{ 
                _availableMapsList = value;
                OnPropertyChanged(nameof(AvailableMapsList));
            }
        }
        
        public ICommand GroupHeaderTapCommand => _groupHeaderTapCommand ?? (_groupHeaderTapCommand = new Command<object>(group => {
        }));
        private ICommand _groupHeaderTapCommand;
        
        /// <summary>
        /// Created on first use and kept, so every binding gets the same command instance.
        /// </summary>
        public ICommand RefreshAndDownloadCommand => _refreshAndDownloadCommand ?? (_refreshAndDownloadCommand = new Command(async () => {
            await RefreshAndDownloadMaps();
        }));

        private ICommand _refreshAndDownloadCommand;
        
        /// <summary>
        /// A new Command is built on each read; the parameter must be a DownloadStatusEvent, or the
        /// cast throws InvalidCastException.
        /// </summary>
        public ICommand TapCommand => new Command((e) =>
        {
            DownloadStatusEvent obj = (DownloadStatusEvent)e;
            TappedDownload(obj);
        }
        );
        /// <summary>
        /// The parameter must be an MBTileMaps; DownloadMap runs without being awaited and handles
        /// its own errors.
        /// </summary>
        public ICommand DownloadMapClicked => new Command((e) =>
         {
             MBTileMaps item = (MBTileMaps)e;
             DownloadMap(item);
         }
       );
        
        ISQLiteDatastore _datastore;
        private IAWSInterface _awsInterface;
        /// <summary>
        /// Subscribes to the AWS download status event once per instance and seeds DistrictOptions
        /// with the single "All Districts" entry, which MapsLoad reads as "districts not loaded
        /// yet".
        /// </summary>
        public NewItemViewModel(ISQLiteDatastore datastore, BrideZa.Services.AWSServices.IAWSInterface awsInterface)
        {
            _datastore = datastore;
            _awsInterface = awsInterface;
            StatusEvents = new ObservableCollection<DownloadStatusEvent>();
            Title = "Download Maps";
            _awsInterface.DownloadStatusHandler += DownloadStatusEventFired;
            DistrictOptions.Add("All Districts");
        }

        /// <summary>
        /// Refreshes the map catalogue from the web and then reloads the screen from the datastore;
        /// every failure ends in one toast, and the finally block clears IsBusy either way.
        /// </summary>
        public async Task RefreshAndDownloadMaps()
        {
            try
            {
                IsBusy = true;
                // Awaited first, so the later MapsLoad reads the store only after the maps JSON
                // download has finished.
                await _awsInterface.DownloadMapsJson();
                LoadImagesfromWeb();
                IsBusy = false; // MapsLoad sets it again, and returns at once while it is set
                await MapsLoad(null);
                App.ShowToast("Maps data refreshed");
            }
            catch (Exception ex)
            {
                App.ShowToast("Failed to refresh maps data");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Asks the AWS service for preview images; any exception it throws is swallowed, so a
        /// refresh never fails because of images.
        /// </summary>
        public void LoadImagesfromWeb()
        {
            try
            {
                _awsInterface.DownloadPreviewImages();
            }
            catch (Exception ex)
            {
                // Silent fail for image download
            }
        }

        /// <summary>
        /// Reads maps that match searchText (null in RefreshAndDownloadMaps) on a worker thread,
        /// fills AvailableMapsList, then updates district options and the tide range on the main
        /// thread.
        /// </summary>
        public async Task MapsLoad(string searchText)
        {
            // Guarded by IsBusy. RefreshAndDownloadMaps clears IsBusy before calling this method.
            if (IsBusy)
                return;
                
            try
            {
                IsBusy = true;
                
                await Task.Run(async () => {
                    var items = await _datastore.GetMapsAsync(searchText);
                    // The result must really be a List<MBTileMaps>; any other type makes this cast
                    // throw, and the catch below then empties all three lists.
                    _allItems = (System.Collections.Generic.List<MBTileMaps>)items;
                    
                    // Assigned before the empty check, so a store with no maps also leaves the
                    // visible list empty.
                    AvailableMapsList = new ObservableCollection<MBTileMaps>(_allItems);
                    
                    if (_allItems == null || !_allItems.Any()) {
                        Items = new System.Collections.Generic.List<MBTileMaps>();
                        return;
                    }
                    
                    // When the user has applied filters, a reload keeps showing only the matching
                    // maps instead of resetting to the full list.
                    if (FiltersApplied) {
                        AvailableMapsList = new ObservableCollection<MBTileMaps>(ApplyFiltersAndReturnResult());
                    } else {
                        AvailableMapsList = new ObservableCollection<MBTileMaps>(_allItems);
                    }

                    MainThread.BeginInvokeOnMainThread(() => {
                        // A count of one means only the seeded "All Districts" entry is present,
                        // so districts are gathered on the first load that has data and not
                        // rebuilt on later reloads.
                        if (DistrictOptions.Count <= 1)
                        {
                            UpdateDistrictOptions();
                        }
                        
                        InitializeTideHeightRange();
                    });
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // After any failure the screen shows no maps instead of a partial result.
                _allItems = new System.Collections.Generic.List<MBTileMaps>();
                Items = new System.Collections.Generic.List<MBTileMaps>();
                AvailableMapsList = new ObservableCollection<MBTileMaps>();
            }
            finally
            {
                IsBusy = false;
            }
        }
        
        /// <summary>
        /// Applies district, date and tide filters to a copy of _allItems and returns the copy;
        /// ShowOnlyHighTide and ShowOnlyLowTide are not read here.
        /// </summary>
        private List<MBTileMaps> ApplyFiltersAndReturnResult()
        {
            try
            {
                if (_allItems == null)
                    return new List<MBTileMaps>();
                
                var filteredItems = new List<MBTileMaps>(_allItems);
                
                // District matching is exact and case-sensitive, so "north" does not match a map
                // whose District is "North".
                if (!string.IsNullOrEmpty(DistrictFilter) && DistrictFilter != "All Districts")
                {
                    filteredItems = filteredItems.Where(m => m.District == DistrictFilter).ToList();
                }
                
                // Both date bounds are inclusive; a map stamped exactly at ToDate is kept.
                filteredItems = filteredItems.Where(m => 
                    m.ImageCreationDateTime >= FromDate && 
                    m.ImageCreationDateTime <= ToDate).ToList();
                
                // Tide bounds are inclusive too; with bounds 0 to 5, maps at 0 and at 5 both stay.
                filteredItems = filteredItems.Where(m => 
                    (double)m.TideHeight >= MinTideHeightFilter && 
                    (double)m.TideHeight <= MaxTideHeightFilter).ToList();
                
                return filteredItems;
            }
            catch (Exception ex)
            {
                // If a filter step throws, the unfiltered list is returned, so the user sees every
                // map instead of none.
                return _allItems ?? new List<MBTileMaps>();
            }
        }

        /// <summary>
        /// Rebuilds DistrictOptions as "All Districts" followed by each distinct non-empty
        /// district, sorted.
        /// </summary>
        private void UpdateDistrictOptions()
        {
            try
            {
                // For districts "B", "A", "", "B" this yields "A", "B", so the final options are
                // "All Districts", "A", "B".
                List<string> districts = _allItems
                    .Where(i => !string.IsNullOrEmpty(i.District))
                    .Select(i => i.District)
                    .Distinct()
                    .OrderBy(d => d)
                    .ToList();
                
                DistrictOptions.Clear();
                DistrictOptions.Add("All Districts");
                
                foreach (string district in districts)
                {
                    DistrictOptions.Add(district);
                }
            }
            catch (Exception ex)
            {
                // Keeps at least the "All Districts" entry so the picker always has a choice.
                if (DistrictOptions.Count == 0) 
                {
                    DistrictOptions.Add("All Districts");
                }
            }
        }

        /// <summary>
        /// Sets the available tide range from maps with a positive TideHeight and, while no filter
        /// is applied, moves the filter bounds to that range.
        /// </summary>
        private void InitializeTideHeightRange()
        {
            try
            {
                if (_allItems != null && _allItems.Any())
                {
                    // Heights of zero or below are left out, so they never pull the minimum down.
                    List<MBTileMaps> validItems = _allItems
                        .Where(m => m.TideHeight > 0)
                        .ToList();
                    
                    if (validItems.Any())
                    {
                        float minValue = validItems.Min(m => (float)m.TideHeight);
                        float maxValue = validItems.Max(m => (float)m.TideHeight);
                        
                        // Rounds half a unit outward and never below zero: heights 1.2 to 3.7 give
                        // Floor(0.7) = 0 and Ceiling(4.2) = 5, so the range is 0 to 5.
                        MinAvailableTideHeight = (float)Math.Max(0.0f, Math.Floor(minValue - 0.5f));
                        MaxAvailableTideHeight = (float)Math.Ceiling(maxValue + 0.5f);
                        
                        // Bounds the user has already applied are left as they are.
                        if (!FiltersApplied)
                        {
                            MinTideHeightFilter = MinAvailableTideHeight;
                            MaxTideHeightFilter = MaxAvailableTideHeight;
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Fills Items from _allItems, filtered only while FiltersApplied is true, and then calls
        /// UpdateMapGroups; AvailableMapsList is not changed here.
        /// </summary>
        public void ApplyFilters()
        {
            try
            {
                if (_allItems == null)
                    return;
                    
                var filteredItems = new System.Collections.Generic.List<MBTileMaps>(_allItems);
                
                // With FiltersApplied false, Items becomes a full copy of _allItems.
                if (FiltersApplied)
                {
                    if (!string.IsNullOrEmpty(DistrictFilter) && DistrictFilter != "All Districts")
                    {
                        filteredItems = filteredItems.Where(m => 
                            m.District == DistrictFilter).ToList();
                    }
                    
                    filteredItems = filteredItems.Where(m => 
                        m.ImageCreationDateTime >= FromDate && 
                        m.ImageCreationDateTime <= ToDate &&
                        (double)m.TideHeight >= MinTideHeightFilter && 
                        (double)m.TideHeight <= MaxTideHeightFilter).ToList();
                }
                
                // On any exception the catch below falls back to the whole list.
                Items = filteredItems;
                
                UpdateMapGroups();
            }
            catch (Exception ex)
            {
                Items = _allItems;
                UpdateMapGroups();
            }
        }
        
        /// <summary>
        /// Puts every filter back to its default and sets FiltersApplied to false, so the next
        /// MapsLoad shows all maps.
        /// </summary>
        public void ResetFilters()
        {
            try
            {
                DistrictFilter = "All Districts";
                FromDate = DateTime.Now.AddYears(-10);
                ToDate = DateTime.Now;
                // The tide bounds go back to the range last found in the data, not to the fixed 0
                // to 10 start values.
                MinTideHeightFilter = MinAvailableTideHeight;
                MaxTideHeightFilter = MaxAvailableTideHeight;
                ShowOnlyHighTide = false;
                ShowOnlyLowTide = false;
                FiltersApplied = false;
                
                // Items now refers to the same list object as _allItems, not to a copy.
                Items = _allItems;
                
                UpdateMapGroups();
            }
            catch (Exception ex)
            {
            }
        }
        
        private void UpdateMapGroups()
        {
        }

        /// <summary>
        /// Checks connectivity and duplicates, then downloads one map file into MyDocuments/BrideZa
        /// and reports errors in an alert; being async void, it must catch everything itself.
        /// </summary>
        async void DownloadMap(MBTileMaps clickedMap)
        {
            try
            {
                // With no connection the alert is shown without being awaited and no download
                // starts.
                if (_awsInterface.InternetCheck() == false)
                {
                    _ = Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Connection Error", "Unable to connect to the internet. Please check your connection or try to restart the app.", "Ok");
                    return;
                }
                
                // A map counts as already downloading when a status row with the same GUID exists
                // and has neither been cancelled nor finished. Such a row allows a restart.
                foreach (DownloadStatusEvent existingEvent in StatusEvents)
                {
                    if (existingEvent.MapFile.GUID == clickedMap.GUID && !existingEvent.cancellationToken.Token.IsCancellationRequested && !existingEvent.DownloadFinished)
                    {
                        _ = Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Exists", "This download is already on going. Please select it above to cancel and restart if necessary.", "Ok");
                        return;
                    }
                }

                // The app-wide GUID list blocks a second start for the same map across view
                // models. The GUID is removed when the download ends, so a failed or cancelled
                // download can be started again.
                if (!App.DownloadingMapList.Contains(clickedMap.GUID))
                {
                    // When the GUID is already in the app-wide list, none of this block runs and
                    // nothing is shown.
                    App.ShowToast("Downloading " + clickedMap.Name + ".\nPlease wait.");
                    
                    App.DownloadingMapList.Add(clickedMap.GUID);
                    
                    // Maps are saved under MyDocuments/BrideZa. CreateDirectory does nothing if
                    // the folder already exists.
                    string mapFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrideZa");
                    System.IO.Directory.CreateDirectory(mapFolder);
                    // The map's FileName is both the local file name and the last part of the S3
                    // key "available_maps/" + FileName in the maps bucket.
                    string pathToNewFile = System.IO.Path.Combine(mapFolder, clickedMap.FileName);
                    
                    // The S3 download is started on the main thread. Its progress arrives through
                    // DownloadStatusHandler; this await returns when the download has ended.
                    var cts = await MainThread.InvokeOnMainThreadAsync(() =>
                        _awsInterface.DownloadGenericS3File("available_maps/" + clickedMap.FileName, pathToNewFile, App.ConstantsVar.MapsBucket, null, clickedMap));
                    // Only reached when the download call returns; from then on the same map may
                    // be started again.
                    App.DownloadingMapList.Remove(clickedMap.GUID);
                    // A failed download comes back cancelled: the alert below tells of it
                    cts.Token.ThrowIfCancellationRequested();
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Raised when the folder cannot be created or written, for example when storage
                // permission is denied.
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Map Downloader", "Permissions error while trying to save map. Please check internal storage permissions.", "Ok");
            }
            catch (Exception ex)
            {
                // Also catches the OperationCanceledException from ThrowIfCancellationRequested,
                // so a stopped or failed download shows "Error while downloading" with its
                // message.
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Map Downloader", "Error while downloading: " + ex.Message, "Ok");
            }
        }
        /// <summary>
        /// Lets the user stop a running download from its status row; finished or already cancelled
        /// rows ignore the tap.
        /// </summary>
        public async void TappedDownload(DownloadStatusEvent e)
        {
            try
            {
                //stop download
                if (e.DownloadFinished == false && e.cancellationToken.IsCancellationRequested == false)
                {
                    // "Cancel" here only closes the sheet; only "Stop" cancels the download.
                    string action = await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayActionSheet("Stop Download", "Cancel", "Stop");

                    if (action == "Stop")
                    {
                        // The cancellation token is signalled at once, before the row in the list
                        // is found.
                        e.cancellationToken.Cancel();

                        int iterator = 0;
                        foreach (DownloadStatusEvent item in StatusEvents)
                        {
                            if (item.Name == e.MapFile.Name)
                            {
                                // The elapsed time is measured between the tapped event and the
                                // first other row with the same name. Under half a second, the stop
                                // is cancelled in the UI sense, but the token has already been
                                // cancelled above. The tapped row itself is marked.
                                TimeSpan TimeElapsed = new TimeSpan(e.Time.Ticks - item.Time.Ticks);
                                if (item != e && TimeElapsed.TotalSeconds < 0.5)
                                    return;

                                // iterator starts at 0 and only changes when a row with the same
                                // name is found, so with no match the first row is the one
                                // replaced.
                                iterator = StatusEvents.IndexOf(item);
                                break;
                            }
                        }
                        // The row is removed and inserted again at the same index so that the list
                        // raises change notices and redraws it as cancelled.
                        e.Cancelled = true;
                        StatusEvents.RemoveAt(iterator);
                        StatusEvents.Insert(iterator, e);
                        OnPropertyChanged(nameof(StatusEvents));
                    }
                }
            }
            catch (System.Exception ex)
            {
               // Silent fail for UI updates
            }
        }

        /// <summary>
        /// Adds maps from base_maps.json in the BrideZa documents folder to the datastore. This
        /// only happens when the file exists in LocalApplicationData. Matching is done by FileName,
        /// so maps already stored are not added again.
        /// </summary>
        public async void LoadLocalJSONMap()
        {
            try
            {
                // The same file name is checked in LocalApplicationData and read from
                // MyDocuments/BrideZa.
                string path = "base_maps.json";

                string localpath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), path);
                var assembly = typeof(NewItemViewModel).GetTypeInfo().Assembly;

                if (!File.Exists(localpath))
                {
                    // The stream from the embedded resource is opened but not read, so nothing is
                    // added on this branch.
                    Stream stream = assembly.GetManifestResourceStream(assembly.GetName().Name + "." + path);
                }
                else
                {
                    string jsonpath = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrideZa"),
                         path));
                    if (System.IO.File.Exists(jsonpath))
                    {
                        string JSONMaps = System.IO.File.ReadAllText(jsonpath);
                        List<BrideZa.Models.MBTileMaps> AObjContactList = JsonConvert.DeserializeObject<List<BrideZa.Models.MBTileMaps>>(JSONMaps);
                        // All stored maps are loaded once and compared with every entry of the
                        // JSON file.
                        var mapsData = await _datastore.GetMapsAsync(null);
                        foreach (BrideZa.Models.MBTileMaps map in AObjContactList)
                        {
                            // isFound stays true unless a stored map has the same FileName; only a
                            // map with no match is added.
                            Boolean isFound = true;
                            foreach (BrideZa.Models.MBTileMaps localitem in mapsData)
                            {
                                if (localitem.FileName == map.FileName)
                                {
                                    isFound = false;
                                }
                            }
                            if (isFound)
                            {
                                _datastore.AddMap(map);
                            }

                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // Silent fail for data loading
            }
        }

        /// <summary>
        /// Marks the first status row with this name as finished at 100 percent; names with no row
        /// are ignored.
        /// </summary>
        private void UpdatedDownloadStatus(string mapName)
        {
            foreach (DownloadStatusEvent item in StatusEvents)
            {
                if (item.Name == mapName)
                {
                    int iterator = StatusEvents.IndexOf(item);
                    // Percent is a 0 to 1 fraction here, so 1 fills the progress bar.
                    item.Percent = 1;
                    item.DownloadFinished = true;
                    // Remove and insert at the same index make the ObservableCollection raise
                    // notices so the row is redrawn.
                    StatusEvents.RemoveAt(iterator);
                    StatusEvents.Insert(iterator, item);
                    return;
                }
            }
        }
        /// <summary>
        /// Time of the last accepted progress update; it is shared by all maps, so the 250 ms limit
        /// applies across every download together.
        /// </summary>
        DateTime _lastStatusUpdateTime = DateTime.MinValue;
        /// <summary>
        /// Handler for the AWS status event; it may fire off the main thread, so all work is moved
        /// onto the main thread before the collection or the store is touched.
        /// </summary>
        private async void DownloadStatusEventFired(object sender, DownloadStatusEvent e)
        {
            Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(async () =>
            {
                // Every event goes through the progress update first, including the final one.
                DownloadStatusUpdated(this, e);
                if (e.DownloadFinished)
                {
                    try
                    {
                        e.MapFile.Downloaded = true;
                        // The app-wide list lets the success notice and toast appear once per map
                        // GUID, even when several finished events arrive.
                        if(!App.NotifiedDownloadList.Contains(e.MapFile.GUID))
                        {
                            App.NotifiedDownloadList.Add(e.MapFile.GUID);
                            App.NotificationHandler?.Invoke(this, new BrideZa.Models.Notification { Message = e.Name + " Saved Successfully", Timeout = 5 });
                            App.ShowToast(e.Name + " Saved Successfully");
                        }
                        // The map is flagged as downloaded and to be shown on the map, the change
                        // is saved to the datastore, and then its status row is marked finished.
                        e.MapFile.LoadOnMap = true;
                        _datastore.UpdateMap(e.MapFile);
                        UpdatedDownloadStatus(e.Name);
                    }
                    catch (Exception ex)
                    {
                        // Silent fail for database updates
                    }
                }
            });
        }
        
        /// <summary>
        /// Adds or updates the status row for a map, dropping updates that come too fast, and works
        /// out transfer speed from the change in bytes.
        /// </summary>
        private void DownloadStatusUpdated(object sender, DownloadStatusEvent e)
        {
            // Check for excessive updates - use a simple timer check
            if ((DateTime.Now - _lastStatusUpdateTime).TotalMilliseconds < 250 && e.Percent < 0.99f)
            {
                return; // Throttle updates
            }
            
            // Updates are dropped when less than 250 ms has passed since the last one, unless
            // e.Percent is at least 0.99; the clock is reset before the name check, so an event
            // without a name still restarts the interval.
            _lastStatusUpdateTime = DateTime.Now;
            
            // Make sure we have valid name
            if (string.IsNullOrEmpty(e.Name))
            {
                return;
            }
            
            // Use the MainThread utility from Microsoft.Maui
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                // Wrap in try-catch to prevent any UI thread exceptions
                try
                {
                    // Find the map in our collection
                    int existingIndex = -1;
                    DownloadStatusEvent existingEvent = null;
                    
                    // Rows are matched by Name, not by GUID, so two maps with the same name share
                    // one row.
                    for (int i = 0; i < StatusEvents.Count; i++)
                    {
                        if (StatusEvents[i].Name == e.Name)
                        {
                            existingIndex = i;
                            existingEvent = StatusEvents[i];
                            break;
                        }
                    }
                    
                    // Update existing or add new item
                    if (existingIndex == -1)
                    {
                        // Make sure we have a valid item to add
                        if (!string.IsNullOrEmpty(e.Name))
                        {
                            // The first event for a name is added as it arrived, without the
                            // percent scaling applied to later updates.
                            StatusEvents.Add(e);
                        }
                    }
                    else
                    {
                        // Only update if enough time has passed
                        TimeSpan timeElapsed = new TimeSpan(e.Time.Ticks - existingEvent.Time.Ticks);
                        // A second check per row: updates less than half a second after the row's
                        // own last time are skipped, even when they passed the shared 250 ms
                        // check.
                        if (timeElapsed.TotalSeconds < 0.5)
                        {
                            return; // Skip this update - too soon
                        }
                        
                        // Update transfer speed calculation
                        double newTransferSpeed = (((e.Bytes - existingEvent.Bytes)) / timeElapsed.TotalSeconds) / 1048576;
                        
                        // Update the existing item
                        existingEvent.TransferSpeed = existingEvent.TransferSpeed == 0 
                            ? newTransferSpeed 
                            : (existingEvent.TransferSpeed + newTransferSpeed) / 2;
                            
                        // Speed is in MiB per second and averaged with the previous value:
                        // 5,242,880 new bytes over 2 s gives 2.5, and with an old speed of 1.5 the
                        // row shows 2.0.
                        existingEvent.Time = e.Time;
                        // Incoming percent is on a 0 to 100 scale and stored as a fraction, so 45
                        // becomes 0.45.
                        existingEvent.Percent = e.Percent * 0.01f;
                        existingEvent.Bytes = e.Bytes;
                        
                        // Setting the same object through the indexer raises a replace notice,
                        // which makes a bound list redraw the row.
                        StatusEvents[existingIndex] = existingEvent;
                    }
                }
                catch (Exception ex)
                {
                    // Silent fail for UI updates
                }
            });
        }
    }
}
