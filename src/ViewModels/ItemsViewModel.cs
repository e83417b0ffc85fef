/*
 * Backs a list of offline maps. It loads local maps from the SQLite datastore into a cache, builds
 * district choices from them, and can narrow the cache by district, image date and tide height.
 * Downloaded maps are then grouped for display. Cached lists are swapped whole under a lock and
 * copied before use, because loading and filtering run on worker threads while grouping runs on
 * the main thread. Preview images are fetched once at construction, and a maps JSON download
 * starts after each load. A tap command saves the tapped map and navigates to its detail page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using BrideZa.Models;
using BrideZa.Services;
using BrideZa.Services.AWSServices;
using App = BrideZa.App;

namespace BrideZa.ViewModels;

public class ItemsViewModel : BaseViewModel
{
    private readonly ISQLiteDatastore _datastore;
    private readonly IAWSInterface _webService;
    /// <summary>
    /// Holds every map from the last load, whether or not it is downloaded or passes the filters.
    /// Replaced with a new list on each load rather than changed in place.
    /// </summary>
    private List<MBTileMaps> _allMaps = new(); // Cache for all loaded maps
    /// <summary>
    /// Result of the last ApplyFiltersAsync pass. UpdateMapGroups reads only this list.
    /// </summary>
    private List<MBTileMaps> _filteredMaps = new(); // Cache for currently filtered maps
    /// <summary>
    /// Guards the reads and reassignments of both _allMaps and _filteredMaps. Code holding the lock
    /// only copies or assigns a list, so it is never held during I/O or UI work.
    /// </summary>
    private readonly object _mapsLock = new object();
    
    // Filter state tracking
    private bool _filtersApplied = false;
    
    public ItemsViewModel(ISQLiteDatastore datastore, IAWSInterface webService)
    {
        // The preview image download started at the end of the constructor is not awaited. Its
        // failures are caught and logged inside LoadPreviewImagesAsync.
        _datastore = datastore;
        _webService = webService;
        Title = "Offline Maps";

        // Single command instance for item selection
        ItemTapped = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand<MBTileMaps>(OnItemSelectedAsync);

        // Initialize with "All Districts" option
        DistrictOptions.Add("All Districts");

        // Load preview images on startup
        Task.Run(async () => await LoadPreviewImagesAsync());
    }

    public ICommand ItemTapped { get; }

    private ObservableCollection<MapGrouping> _mapGroup = new();
    public ObservableCollection<MapGrouping> MapGroup
    {
        get => _mapGroup;
        set => SetProperty(ref _mapGroup, value);
    }

    private ObservableCollection<string> _districtOptions = new();
    public ObservableCollection<string> DistrictOptions
    {
        get => _districtOptions;
        set => SetProperty(ref _districtOptions, value);
    }

    /// <summary>
    /// The constructor of ObservableCollection copies the items of the shared constants list.
    /// Changes to this collection do not reach App.ConstantsVar.
    /// </summary>
    private ObservableCollection<MapRecommendationLists> _mapRecommendations = new(App.ConstantsVar.MapRecommendations);
    public ObservableCollection<MapRecommendationLists> MapRecommendations
    {
        get => _mapRecommendations;
        set => SetProperty(ref _mapRecommendations, value);
    }

    private string _newMapsString = "";
    public string NewMapsString
    {
        get => _newMapsString;
        set => SetProperty(ref _newMapsString, value);
    }

    // Filter properties - initialize to no filter, then update from data
    public bool FiltersApplied
    {
        get => _filtersApplied;
        set => SetProperty(ref _filtersApplied, value);
    }

    private string _districtFilter = "All Districts";
    public string DistrictFilter
    {
        get => _districtFilter;
        set => SetProperty(ref _districtFilter, value);
    }

    /// <summary>
    /// Both date bounds are fixed when the object is created, and ResetFilters sets them again.
    /// When filters are on, a map whose image date is later than ToDate is excluded.
    /// </summary>
    private DateTime _fromDate = DateTime.Now.AddYears(-10); // Far back to include everything by default
    public DateTime FromDate
    {
        get => _fromDate;
        set => SetProperty(ref _fromDate, value);
    }

    private DateTime _toDate = DateTime.Now; // Current date to include everything by default
    public DateTime ToDate
    {
        get => _toDate;
        set => SetProperty(ref _toDate, value);
    }

    /// <summary>
    /// These 0–10 defaults last only until UpdateTideHeightRanges finds maps with a positive tide
    /// height.
    /// </summary>
    private float _minTideHeightFilter = 0.0f;
    public float MinTideHeightFilter
    {
        get => _minTideHeightFilter;
        set => SetProperty(ref _minTideHeightFilter, value);
    }

    private float _maxTideHeightFilter = 10.0f;
    public float MaxTideHeightFilter
    {
        get => _maxTideHeightFilter;
        set => SetProperty(ref _maxTideHeightFilter, value);
    }

    // Available ranges (set from data)
    private float _minAvailableTideHeight = 0.0f;
    public float MinAvailableTideHeight
    {
        get => _minAvailableTideHeight;
        set => SetProperty(ref _minAvailableTideHeight, value);
    }

    private float _maxAvailableTideHeight = 10.0f;
    public float MaxAvailableTideHeight
    {
        get => _maxAvailableTideHeight;
        set => SetProperty(ref _maxAvailableTideHeight, value);
    }

    public async Task LoadMapsAsync(string? searchText = null, CancellationToken cancellationToken = default)
    {
        // A call made while another load is running returns at once and does nothing. A search
        // typed during a load is dropped, not queued.
        if (IsBusy) return;

        try
        {
            IsBusy = true;

            var localMaps = await _datastore.GetLocalMapsAsync(searchText);

            // Cache all maps
            lock (_mapsLock)
            {
                _allMaps = localMaps.ToList();
            }

            // Only update district options if we don't have any yet (first load)
            if (DistrictOptions.Count <= 1) // Only has "All Districts"
            {
                // District options are built only while the list holds just "All Districts". Later
                // searches that return fewer maps therefore leave the full district list in place.
                await UpdateDistrictOptionsAsync();
            }

            // Filters are run again on the new cache. After that, the update check starts without
            // being awaited. Its token only stops it from starting if cancellation has already
            // been requested.
            await ApplyFiltersAsync(cancellationToken);

            // Check for updates in background
            _ = Task.Run(async () => await CheckForUpdatesAsync(), cancellationToken);
        }
        finally
        {
            // Runs even if the datastore throws, so later loads are not blocked. The exception
            // still reaches the caller.
            IsBusy = false;
        }
    }


    public async Task SearchMapsAsync(string? searchText, CancellationToken cancellationToken = default)
    {
        await LoadMapsAsync(searchText, cancellationToken);
    }

    public async Task RefreshMapsAsync()
    {
        // Passes no search text, so the datastore is queried without a search term.
        await LoadMapsAsync();
    }

    /// <summary>
    /// Downloads preview images in the background
    /// </summary>
    private async Task LoadPreviewImagesAsync()
    {
        try
        {
            await Task.Run(async () => await _webService.DownloadPreviewImages());
        }
        catch (Exception ex)
        {
            // Failures go only to debug output. Nothing is shown to the user.
            System.Diagnostics.Debug.WriteLine($"Error downloading preview images: {ex.Message}");
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            await Task.Run(async () =>
            {
                // The downloaded JSON is not read here. The cache changes only on the next
                // LoadMapsAsync.
                await _webService.DownloadMapsJson();
            });
        }
        catch (Exception ex)
        {
            // Silently handle update check failures - not critical for app function
            System.Diagnostics.Debug.WriteLine($"Update check failed: {ex.Message}");
        }
    }

    public async Task ApplyFiltersAsync(CancellationToken cancellationToken = default)
    {
        // Filtering runs on a worker thread. With FiltersApplied false, every cached map passes.
        // Every bound is inclusive: with tide filter 1–3, a map at 3.0 is kept and one at 3.2 is
        // dropped.
        await Task.Run(() =>
        {
            List<MBTileMaps> mapsToFilter;
            lock (_mapsLock)
            {
                // Works on a copy so a load that replaces _allMaps during filtering cannot change
                // the list being enumerated.
                mapsToFilter = new List<MBTileMaps>(_allMaps);
            }

            // Apply filters only if they're enabled
            if (FiltersApplied)
            {
                // District filter
                if (!string.IsNullOrEmpty(DistrictFilter) && DistrictFilter != "All Districts")
                    mapsToFilter = mapsToFilter.Where(m => m.District == DistrictFilter).ToList();

                // Date range filter
                mapsToFilter = mapsToFilter.Where(m =>
                        m.ImageCreationDateTime >= FromDate &&
                        m.ImageCreationDateTime <= ToDate)
                    .ToList();

                // Tide height range filter
                mapsToFilter = mapsToFilter.Where(m =>
                        m.TideHeight >= MinTideHeightFilter &&
                        m.TideHeight <= MaxTideHeightFilter)
                    .ToList();
            }

            lock (_mapsLock)
            {
                // If cancellation is requested after this point, the filtered cache is already
                // updated. The grouping step is skipped and the returned task ends cancelled.
                _filteredMaps = mapsToFilter;
            }

            // Check cancellation before updating UI
            cancellationToken.ThrowIfCancellationRequested();

            // Update UI on main thread
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Only posted, not awaited. The returned task can complete before MapGroup has
                // been rebuilt.
                UpdateMapGroups();
            });
        }, cancellationToken);
    }

    /// <summary>
    /// Filters are not run again here. The caller must call ApplyFiltersAsync for the list to
    /// change. The tide bounds return to the full range last found in the data.
    /// </summary>
    public void ResetFilters()
    {
        DistrictFilter = "All Districts";
        FromDate = DateTime.Now.AddYears(-10);
        ToDate = DateTime.Now;
        MinTideHeightFilter = MinAvailableTideHeight;
        MaxTideHeightFilter = MaxAvailableTideHeight;
        FiltersApplied = false; // Reset filters are no longer applied
    }

    private async Task UpdateDistrictOptionsAsync()
    {
        // Drops empty districts, removes duplicates and sorts with the default string comparison.
        // The collection is then refilled on the main thread with "All Districts" first.
        await Task.Run(() =>
        {
            List<string> districts;
            lock (_mapsLock)
            {
                districts = _allMaps.Where(m => !string.IsNullOrEmpty(m.District))
                                   .Select(m => m.District)
                                   .Distinct()
                                   .OrderBy(d => d)
                                   .ToList();
            }

            MainThread.BeginInvokeOnMainThread(() =>
            {
                DistrictOptions.Clear();
                DistrictOptions.Add("All Districts");
                foreach (var district in districts)
                {
                    DistrictOptions.Add(district);
                }
            });
        });
    }

    /// <summary>
    /// Must run on the main thread because it changes MapGroup. Only maps marked Downloaded are
    /// shown. They are grouped by Grouping with keys ascending and sorted by Name within each
    /// group. The tide ranges are refreshed afterwards.
    /// </summary>
    private void UpdateMapGroups()
    {
        try
        {
            MapGroup.Clear();
            List<MBTileMaps> mapsToGroup;
            lock (_mapsLock)
            {
                mapsToGroup = new List<MBTileMaps>(_filteredMaps);
            }

            var downloadedGroups = mapsToGroup
                .Where(m => m.Downloaded)
                .GroupBy(m => m.Grouping)
                .OrderBy(g => g.Key);

            foreach (var group in downloadedGroups)
            {
                var orderedMaps = group.OrderBy(o => o.Name).ToList();
                foreach (var o in orderedMaps)
                {
                    // Changes the shared model object in memory only. Nothing is written to the
                    // datastore. An opacity of 0 or 100 both become 50.
                    if (o.MapOpacity < 1 || o.MapOpacity > 99)
                        o.MapOpacity = 50;
                }
                MapGroup.Add(new MapGrouping(group.Key, orderedMaps));
            }

            // Update tide height ranges from all loaded maps
            UpdateTideHeightRanges();
        }
        catch (Exception ex)
        {
            // The exception is swallowed. MapGroup can stay empty or partly filled.
            System.Diagnostics.Debug.WriteLine($"UpdateMapGroups error: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses all loaded maps, not the filtered ones, and ignores tide heights of zero or less. With
    /// tides 1.2 and 3.7: Floor(0.7) gives 0, and Ceiling(4.2) gives 5, so the range is 0–5. If no
    /// map qualifies, the previous range stays.
    /// </summary>
    private void UpdateTideHeightRanges()
    {
        List<MBTileMaps> mapsSnapshot;
        lock (_mapsLock)
        {
            mapsSnapshot = new List<MBTileMaps>(_allMaps);
        }

        var validTides = mapsSnapshot.Where(m => m.TideHeight > 0).ToList();

        if (validTides.Any())
        {
            var minTide = (float)validTides.Min(m => m.TideHeight);
            var maxTide = (float)validTides.Max(m => m.TideHeight);

            // Expand slightly for better UX: min-0.5 to max+0.5
            MinAvailableTideHeight = (float)Math.Max(0, Math.Floor(minTide - 0.5f));
            MaxAvailableTideHeight = (float)Math.Ceiling(maxTide + 0.5f);

            // Update filter defaults to show all tide heights when first loading
            if (!FiltersApplied)
            {
                // Only when filters are off, so a range the user has applied is not overwritten by
                // a later load.
                MinTideHeightFilter = MinAvailableTideHeight;
                MaxTideHeightFilter = MaxAvailableTideHeight;
            }
        }
    }

    /// <summary>
    /// Update a single map's opacity setting
    /// </summary>
    public async Task UpdateMapAsync(MBTileMaps map)
    {
        if (map == null) return;

        try
        {
            // Rounds up and clamps to 1–99. For example, 0.2 becomes 1, 42.3 becomes 43 and 120
            // becomes 99.
            map.MapOpacity = Math.Max(1, Math.Min(99, Math.Ceiling(map.MapOpacity)));
            await _datastore.UpdateMap(map);
        }
        catch (Exception ex)
        {
            // Save failures are only logged. The caller sees a completed task, and the clamped
            // value stays on the object.
            System.Diagnostics.Debug.WriteLine($"Failed to update map opacity: {ex.Message}");
        }
    }

    /// <summary>
    /// Saves the item's current state before navigating. If the save throws, navigation is skipped.
    /// The detail page receives the map's LocalId as the ItemId query value.
    /// </summary>
    private async Task OnItemSelectedAsync(MBTileMaps item)
    {
        if (item == null)
            return;

        try
        {
            // Update the map in database
            await _datastore.UpdateMap(item);
            
            // Navigate to detail page
            await Shell.Current.GoToAsync($"{nameof(Views.ItemDetailPage)}?{nameof(ItemDetailViewModel.ItemId)}={item.LocalId}");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"OnItemSelected error: {ex.Message}");
        }
    }


}

/// <summary>
/// Plain data pair with a text date and a numeric catch value. It holds no logic.
/// </summary>
public class ChartInfo
{
    public string Date { get; set; }
    public double Catch { get; set; }
}
