/*
 * Stores and queries the app's data in one SQLite database: the map catalogue, boundaries,
 * settings, track lines and points, waypoints, log entries, routes, tide stations and predictions,
 * groups and chat messages. The constructor takes the connection from ISQLiteDb and blocks until
 * every table exists and a Settings row is present, so the other methods can query straight away.
 * Most methods are thin wrappers over SQLiteAsyncConnection, and the WithChildren calls from
 * SQLite-Net Extensions also read or write each record's related rows. The merge methods for
 * waypoints, routes, groups and chat messages match records by GUID, and waypoints and routes use
 * LastUpdatedTicks to choose which copy wins. Several methods also use App statics for settings,
 * notifications, the download list and location sharing, and hand UI work to the main thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrideZa.Models;
using SQLite;
using BrideZa.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using CoordinateSharp;
using SQLiteNetExtensionsAsync.Extensions;
using Point = BrideZa.Models.Point;

namespace BrideZa.Services;

/// <summary>
/// Every method shares the one connection held in _connection; there is no caching, so each call
/// reads the database again.
/// </summary>
public class SQLiteMapDatastore : ISQLiteDatastore
{
    /// <summary>
    /// Set once in the constructor from the provider. Every query in the class goes through it, and
    /// GetConnection returns this same instance.
    /// </summary>
    private readonly SQLiteAsyncConnection _connection;
    
    public SQLiteAsyncConnection GetConnection()
    {
        return _connection; // This returns the live connection from interface call
    }
    
    /// <summary>
    /// Throws ArgumentNullException for a null provider before any database work starts.
    /// </summary>
    public SQLiteMapDatastore(ISQLiteDb db)
    {
        if (db == null)
        {
            throw new ArgumentNullException(nameof(db), "SQLite database provider cannot be null");
        }
        
        _connection = db.GetConnection();
        
        // Task.Run moves InitializeDatabase onto the thread pool, so its awaits do not need to
        // resume on the calling thread, which GetResult keeps blocked until all tables exist.
        try
        {
            // Create tables synchronously to ensure they exist before use
            Task.Run(async () => 
            {
                await InitializeDatabase();
            }).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // GetAwaiter().GetResult() surfaces the original exception instead of an
            // AggregateException, so a failed table setup makes the constructor itself throw.
            throw;
        }
    }

    /// <summary>
    /// CreateTableAsync creates each mapped table when it is missing and adds columns for new
    /// properties on tables that already exist. The Settings check at the end needs the Settings
    /// table, so it runs after the creates.
    /// </summary>
    async Task InitializeDatabase()
    {
        try 
        {
            await _connection.CreateTableAsync<MBTileMaps>().ConfigureAwait(false);
            await _connection.CreateTableAsync<Boundaries>().ConfigureAwait(false);
            await _connection.CreateTableAsync<Settings>().ConfigureAwait(false);
            await _connection.CreateTableAsync<TrackLines>().ConfigureAwait(false);
            await _connection.CreateTableAsync<TrackPoint>().ConfigureAwait(false);
            await _connection.CreateTableAsync<Waypoint>().ConfigureAwait(false);
            await _connection.CreateTableAsync<LogEntry>().ConfigureAwait(false);
            await _connection.CreateTableAsync<Route>().ConfigureAwait(false);
            await _connection.CreateTableAsync<NoaaTideStations>().ConfigureAwait(false);
            await _connection.CreateTableAsync<TidePrediction>().ConfigureAwait(false);
            await _connection.CreateTableAsync<Group>().ConfigureAwait(false);
            await _connection.CreateTableAsync<ChatMessage>().ConfigureAwait(false);
            
            // Make sure settings exist
            var settingsCount = await _connection.Table<Settings>().CountAsync().ConfigureAwait(false);
            // Seeds a single default Settings row on a fresh database, so a lookup of the first
            // settings row finds something and does not need to insert.
            if (settingsCount == 0)
            {
                await AddSetting().ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    private async Task CreateTableSafe<T>(string tableName) where T : new()
    {
        try
        {
            await _connection.CreateTableAsync<T>();
        }
        catch (Exception)
        {
            try 
            {
                // Just check if table exists and create minimal version if needed
                var tableInfo = await _connection.GetTableInfoAsync(tableName);
                if (tableInfo.Count == 0)
                {
                    // Only create minimal table if it truly doesn't exist
                    await _connection.ExecuteAsync($"CREATE TABLE IF NOT EXISTS {tableName} (Id INTEGER PRIMARY KEY)");
                }
            }
            catch (Exception)
            {
                // Last resort - let calling code handle the error
                throw;
            }
        }
    }

    /// <summary>
    /// A null searchText returns every map sorted by Name. Otherwise the lowercased text is matched
    /// against Description, District, Grouping, Name and Tags, and a map is kept if any one
    /// matches. An empty string takes the search branch, not the null branch.
    /// </summary>
    public async Task<IEnumerable<MBTileMaps>> GetMapsAsync(string searchText = null)
    {
        try
        {
            if (searchText != null)
            {
                return await _connection.Table<MBTileMaps>().Where(
                    s => (s.Description.ToLower().Contains(searchText.ToLower()) ||
                          s.District.ToLower().Contains(searchText.ToLower()) ||
                          s.Grouping.ToLower().Contains(searchText.ToLower()) ||
                          s.Name.ToLower().Contains(searchText.ToLower()) ||
                          s.Tags.ToLower().Contains(searchText.ToLower())
                    )).OrderBy(map => map.Name).ToListAsync();
            }
            else
            {
                return await _connection.Table<MBTileMaps>().OrderBy(map => map.Name).ToListAsync();
            }
        }
        catch (Exception e)
        {
            // If that fails, ensure the table exists and return its contents
            await _connection.CreateTableAsync<MBTileMaps>();
            // This fallback path creates the table if needed and returns all rows unsorted,
            // ignoring searchText.
            return await _connection.Table<MBTileMaps>().ToListAsync();
        }
    }
    /// <summary>
    /// Same five-column search as GetMapsAsync, but only over rows with Downloaded set. There is no
    /// ordering and no fallback, so query errors reach the caller.
    /// </summary>
    public async Task<IEnumerable<MBTileMaps>> GetLocalMapsAsync(string searchText)
    {
        if (searchText != null)
        {
            return await _connection.Table<MBTileMaps>().Where(s => (s.Downloaded.Equals(true))).Where(
                s => (s.Description.ToLower().Contains(searchText.ToLower()) || s.District.ToLower().Contains(searchText.ToLower()) || s.Grouping.ToLower().Contains(searchText.ToLower()) || s.Name.ToLower().Contains(searchText.ToLower()) || s.Tags.ToLower().Contains(searchText.ToLower())
                )).ToListAsync();
        }
        else
        {
            return await _connection.Table<MBTileMaps>().Where(s => (s.Downloaded.Equals(true))).ToListAsync();
        }
    }
    /// <summary>
    /// Selects on the LoadOnMap flag alone, whether or not the map has been downloaded.
    /// </summary>
    public async Task<IEnumerable<MBTileMaps>> GetOverlayMapsAsync()
    {
        return await _connection.Table<MBTileMaps>().Where(s => (s.LoadOnMap.Equals(true))).ToListAsync();
    }
    public async Task DeleteMap(MBTileMaps mbtiledb)
    {
        await _connection.DeleteAsync(mbtiledb);
    }
    /// <summary>
    /// Inserts only when no row has the same GUID. An existing row is left as it is, not updated
    /// from mbtiledb.
    /// </summary>
    public async Task AddMap(MBTileMaps mbtiledb)
    {
        if (await _connection.Table<MBTileMaps>().Where(s => (s.GUID.Equals(mbtiledb.GUID))).CountAsync() == 0)
        {
            await _connection.InsertAsync(mbtiledb);
        }

    }
    public async Task UpdateMap(MBTileMaps mbtiledb)
    {
        await _connection.UpdateAsync(mbtiledb);
    }
    /// <summary>
    /// Updates run one at a time, and each is awaited. An exception stops the loop, so maps later
    /// in the list are not written.
    /// </summary>
    public async Task UpdateMapList(List<MBTileMaps> maps)
    {

        foreach (var map in maps)
        {
            await UpdateMap(map);
        }

    }
    /// <summary>
    /// The style sheet kept at a chart's styles storage key (a file path); empty when none is kept.
    /// </summary>
    public async Task<string> GetMbtilesStyleSheet(string stylesStorageKey)
    {
        return File.Exists(stylesStorageKey) ? await File.ReadAllTextAsync(stylesStorageKey) : "";
    }
    public async Task<MBTileMaps> GetMap(int id)
    {
        return await _connection.FindAsync<MBTileMaps>(id);
    }
    public async Task<MBTileMaps> GetMapGUID(string GUID)
    {
        // Runs GetMapsAsync first because its catch path creates the MBTileMaps table when the
        // query fails. The lookup below then runs against an existing table and returns null when
        // no GUID matches.
        await GetMapsAsync();
        return await _connection.Table<MBTileMaps>().Where(s => (s.GUID.Equals(GUID))).FirstOrDefaultAsync();
    }
    /// <summary>
    /// Marks catalogue maps as downloaded when a file under Documents/BrideZa contains the map's
    /// FileName. The method is async void, so callers cannot await it or see its errors.
    /// </summary>
    public async void CheckLocalMaps()
    {
        IEnumerable<MBTileMaps> mapList = await GetMapsAsync();
        // The random order decides which map wins when one file path contains several maps'
        // FileName values. For example, "a.mbtiles" and "aa.mbtiles" both occur in
        // ".../aa.mbtiles", and the break below stops at whichever comes first.
        Random random = new Random();
        mapList = mapList
            .OrderBy(i => random.Next()).ToList();

        string localstoragepath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrideZa");
        if (Directory.Exists(localstoragepath))
        {
            IEnumerable<string> files = Directory.EnumerateFiles(localstoragepath);

            foreach (var file in files)
            {
                foreach (MBTileMaps mapitem in mapList)
                {
                    try
                    {
                        // file is the full path, so FileName can match anywhere in it. A null
                        // FileName throws inside the try, and that map is skipped.
                        if (file.Contains(mapitem.FileName))
                        {
                            MBTileMaps map = mapitem;
                            // map and mapitem are the same object, so the Downloaded flag is also
                            // set on the list entry.
                            map.Downloaded = true;
                            UpdateMap(map);
                            break;
                        }
                    }
                    catch
                    {

                    }
                }


            }

        }


    }
    /// <summary>
    /// Returns true if any incoming map was absent. The presence check matches on the GUID column.
    /// </summary>
    public async Task<bool> AddMapIfMissing(IEnumerable<MBTileMaps> new_maps)
    {
        bool mapmissing = false;
        foreach (var newMap in new_maps)
        {
            try
            {

                // One query per incoming map. AddMap repeats the same GUID check before it
                // inserts.
                var currentMaps = await _connection.Table<MBTileMaps>().Where(s => (s.GUID.Equals(newMap.GUID))).ToListAsync();
                if (currentMaps.Count() == 0)
                {
                    mapmissing = true;
                    AddMap(newMap);
                }
            }
            catch { }
        }
        return mapmissing;
    }
    /// <summary>
    /// The recommendation Name selects the mode. "Enable All" turns on LoadOnMap for downloaded
    /// maps only, and "Disable All" clears it on every map; both return early and leave the base
    /// map style unchanged. Any other name applies that recommendation's per-map settings.
    /// </summary>
    public async Task LoadDefaultMapOverlays(MapRecommendationLists mapRecommendation)
    {
        var currentMaps = await GetMapsAsync();
        if (mapRecommendation.Name == "Enable All")
        {
            foreach (var map in currentMaps)
            {
                if (map.Downloaded == true && map.LoadOnMap == false)
                {
                    map.LoadOnMap = true;
                    await UpdateMap(map);
                }
            }
            return;
        }
        else if (mapRecommendation.Name == "Disable All")
        {
            foreach (var map in currentMaps)
            {
                map.LoadOnMap = false;
                await UpdateMap(map);
            }
            return;
        }
        // Clears every overlay first, so after the loop only maps listed in MapConfigurations can
        // be switched on.
        foreach (var map in currentMaps)
        {
            map.LoadOnMap = false;
            await UpdateMap(map);
        }

        // Resolved from the running app's service container, so App.Current.Handler and its
        // MauiContext must already exist when this runs.
        AWSServices.IAWSInterface awsService = App.Current.Handler.MauiContext.Services.GetService<AWSServices.IAWSInterface>();
        foreach (var map in mapRecommendation.MapConfigurations)
        {
            // Configurations whose GUID has no local catalogue entry are skipped entirely.
            MBTileMaps local_map = await GetMapGUID(map.GUID);
            if (local_map != null)
            {
                if (local_map.Downloaded == false)
                {
                    try
                    {
                        // While offline, the alert is queued once for each map that is not yet
                        // downloaded, and continue also skips LoadRecomendations for that map.
                        if (awsService.InternetCheck() == false)
                        {
                            MainThread.BeginInvokeOnMainThread(async () =>
                            {
                                await App.Current.MainPage.DisplayAlert("Connection Error", "Unable to connect to the internet. Please check your connection or try to restart the app.", "Ok");
                            });
                            continue;
                        }
                        // App.DownloadingMapList holds the GUIDs of downloads already started.
                        // Adding the GUID before starting means a second run of this method does
                        // not request the same file again.
                        if (!App.DownloadingMapList.Contains(local_map.GUID))
                        {
                            App.DownloadingMapList.Add(local_map.GUID);
                            // The target is the same folder and file name that CheckLocalMaps
                            // scans, so a later CheckLocalMaps run can find the file and set
                            // Downloaded.
                            string localstoragepath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrideZa");
                            Directory.CreateDirectory(localstoragepath);
                            string pathToNewFile = Path.Combine(localstoragepath, local_map.FileName);
                            await MainThread.InvokeOnMainThreadAsync(() =>
                            {
                                // The object key is "available_maps/" plus the map's FileName, in
                                // the bucket named by App.ConstantsVar.MapsBucket. The map record
                                // is passed along with the call.
                                awsService.DownloadGenericS3File("available_maps/" + local_map.FileName, pathToNewFile, App.ConstantsVar.MapsBucket, null, local_map);
                            });

                        }
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        // Only UnauthorizedAccessException is handled here, for example from
                        // CreateDirectory. Other exceptions leave the method.
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            await App.Current.MainPage.DisplayAlert("Map Downloader", "Permissions error while trying to save map. Please check internal storage permissions.", "Ok");
                        });
                    }
                }
                // Applied even to maps whose download has only just been started. The returned
                // object replaces local_map before it is saved.
                local_map = local_map.LoadRecomendations(map);
                UpdateMap(local_map);
            }

        }
        // Reached only for named recommendations: the base map style is set to
        // App.ConstantsVar.RecommendedBaseMap and the settings are saved.
        App.AppSettings.BaseMapStyle = App.ConstantsVar.RecommendedBaseMap;
        UpdateSetting(App.AppSettings);
    }
    public async Task<IEnumerable<Boundaries>> GetBoundaries()
    {
        // Loads every boundary together with its related rows, as mapped by the SQLite-Net
        // Extensions attributes on Boundaries.
        return await _connection.GetAllWithChildrenAsync<Boundaries>();
    }
    public async Task AddBoundary(Boundaries boundary)
    {
        await _connection.InsertWithChildrenAsync(boundary);
    }
    public async Task<Boundaries> FindBoundary(string guid)
    {
        // Loads all boundaries with their children and scans them in order, returning the first
        // GUID match or null. The cost grows with the size of the table.
        IEnumerable<Boundaries> boundariesIEnumerable = await GetBoundaries();
        var boundaryList = boundariesIEnumerable;
        foreach (Boundaries bound in boundaryList)
        {
            if (bound.GUID == guid)
            {
                return bound;
            }
        }
        return null;
    }
    /// <summary>
    /// Inserts boundaries whose GUID is new and overwrites stored ones that CheckIfEqual reports as
    /// different. The try wraps the whole loop, so the first exception stops the remaining
    /// boundaries.
    /// </summary>
    public async void AddIfMissing(IEnumerable<Boundaries> new_bounds)
    {
        try
        {
            foreach (Boundaries bound in new_bounds)
            {
                Boundaries exists = await FindBoundary(bound.GUID);
                if (exists == null)
                {
                    AddBoundary(bound);
                }
                else if (exists.CheckIfEqual(bound) == false)
                {
                    // Fields are copied onto the stored object so its primary key stays, and the
                    // update replaces the stored row and its children.
                    exists.Description = bound.Description;
                    exists.District = bound.District;
                    exists.GUID = bound.GUID;
                    exists.Points = bound.Points;
                    exists.Type = bound.Type;
                    exists.Shape = bound.Shape;
                    exists.Name = bound.Name;
                    exists.ManagedByApp = bound.ManagedByApp;

                    UpdateBoundary(exists);
                }
            }
        }
        catch { }
    }
    public async Task DeleteBoundary(Boundaries boundary)
    {
        await _connection.DeleteAsync(boundary);
    }

    public async Task UpdateBoundary(Boundaries boundary)
    {
        await _connection.UpdateWithChildrenAsync(boundary);
    }
    public Coordinate ConvertPoints(Point PointOrigin)
    {
        // Builds "Lat, Lng" and turns any semicolons into spaces before parsing. For example, Lat
        // "45;30 N" becomes "45 30 N".
        string pointString = PointOrigin.Lat + ", " + PointOrigin.Lng;
        if (pointString.Contains(";"))
        {
            pointString = pointString.Replace(";", " ");
        }
        Coordinate point;
        // The bool from TryParse is not used; the method returns whatever TryParse put in point.
        Coordinate.TryParse(pointString, out point);
        return point;
    }
    public async Task<IEnumerable<Boundaries>> BoundarySearch(string searchText)
    {
        // The filter runs through the connection's query, and the text is not lowercased here,
        // unlike the map search.
        return await _connection.GetAllWithChildrenAsync<Boundaries>(i => i.Name.Contains(searchText) || i.Description.Contains(searchText) || i.District.Contains(searchText) || i.Tags.Contains(searchText));
    }
    public async Task<Settings> GetSetting(int id)
    {
        // When no row has this id, a new default Settings row is inserted and returned. The
        // returned object comes from AddSetting, not from a lookup by id.
        var boundaryBlogObj = await _connection.FindAsync<Settings>(id);
        if (boundaryBlogObj == null) // new user
        {
            return await AddSetting();
        }
        return boundaryBlogObj;
    }
    public async Task UpdateSetting(Settings setting)
    {
        await _connection.UpdateAsync(setting);
    }
    public async Task<Settings> AddSetting()
    {
        var userObject = new Settings();
        await _connection.InsertAsync(userObject);
        return userObject;
    }
    /// <summary>
    /// Loads every track line with its related rows.
    /// </summary>
    public async Task<IEnumerable<TrackLines>> GetTrackLines()
    {
        return await _connection.GetAllWithChildrenAsync<TrackLines>();
    }
    public async Task UpdateTrackLine(TrackLines trackLine)
    {
        await _connection.UpdateWithChildrenAsync(trackLine);
    }
    public async Task<TrackLines> FindTrackline(string guid)
    {
        // Linear scan over all track lines loaded with children. Returns the first GUID match or
        // null.
        IEnumerable<TrackLines> trackLineIEnumerable = await GetTrackLines();
        var trackLineList = trackLineIEnumerable;
        foreach (TrackLines track in trackLineList)
        {
            if (track.GUID == guid)
            {
                return track;
            }
        }
        return null;
    }
    public async Task AddTrackLine(TrackLines trackLine)
    {
        await _connection.InsertWithChildrenAsync(trackLine);
    }
    public async Task DeleteTrackLine(TrackLines trackLine)
    {
        await _connection.DeleteAsync(trackLine);
    }
    /// <summary>
    /// Plain insert with no GUID or time check, so the same point can be stored twice.
    /// </summary>
    public async Task AddTrackPoint(TrackPoint trackPoint)
    {
        await _connection.InsertAsync(trackPoint);
    }
    public async Task<IEnumerable<TrackPoint>> GetAllTrackPoints()
    {

        try
        {
            // Points from all tracks, in ascending Time. Any error gives an empty list.
            return await _connection.Table<TrackPoint>().OrderBy(map => map.Time).ToListAsync();
        }
        catch
        {
            // Return a valid empty enumerable instead of null
            return new List<TrackPoint>();
        }
    }
    /// <summary>
    /// With a date, only points strictly later than it are returned, compared by Ticks. For
    /// example, with date 10:00:00 a point stamped exactly 10:00:00 is excluded. Results are not
    /// ordered.
    /// </summary>
    public async Task<IEnumerable<TrackPoint>> GetTrackLinePoints(string GUID, DateTime? date = null)
    {
        if (date != null)
        {
            return await _connection.Table<TrackPoint>().Where(s => (s.TrackGUID.Equals(GUID) && s.Time.Ticks > ((DateTime)date).Ticks)).ToListAsync();
        }
        return await _connection.Table<TrackPoint>().Where(s => (s.TrackGUID.Equals(GUID))).ToListAsync();
    }
    public async Task DeleteTrackPoint(TrackPoint trackPoint)
    {
        await _connection.DeleteAsync(trackPoint);
    }
    /// <summary>
    /// WayPointType "SystemCreated" divides system waypoints from user waypoints: true returns only
    /// system ones and false returns the others, sorted by Name.
    /// </summary>
    public async Task<IEnumerable<Waypoint>> GetWaypoints(bool systemWaypoints = false)
    {
        if (systemWaypoints)
        {
            try
            {
                return await _connection.Table<Waypoint>().OrderBy(waypoint => waypoint.Name).Where(waypoint => waypoint.WayPointType == "SystemCreated").ToListAsync();
            }
            catch
            {
                // The fallback creates the table and returns every waypoint of both kinds,
                // unordered and unfiltered.
                await _connection.CreateTableAsync<Waypoint>();
                return await _connection.Table<Waypoint>().ToListAsync();
            }
        }
        else
        {
            try
            {
                return await _connection.Table<Waypoint>().OrderBy(map => map.Name).Where(waypoint => waypoint.WayPointType != "SystemCreated").ToListAsync();
            }
            catch
            {
                await _connection.CreateTableAsync<Waypoint>();
                return await _connection.Table<Waypoint>().ToListAsync();
            }
        }
    }
    public async Task UpdateWaypoint(Waypoint waypoint)
    {
        await _connection.UpdateAsync(waypoint);
    }
    public async Task AddWaypoint(Waypoint waypoint)
    {
        await _connection.InsertAsync(waypoint);
    }
    public async Task DeleteWaypoint(Waypoint waypoint)
    {
        await _connection.DeleteAsync(waypoint);
    }
    /// <summary>
    /// Returns true when the waypoint is inserted, or when the stored copy is overwritten because
    /// the incoming LastUpdatedTicks is higher. For example, stored 500 and incoming 700
    /// overwrites. It returns false when both copies are equal, when the stored copy is not older,
    /// or when an error occurs.
    /// </summary>
    public async Task<bool> AddWayPointIfMissing(Waypoint waypoint)
    {
        try
        {
            var exists = await _connection.Table<Waypoint>().FirstOrDefaultAsync(way => way.GUID == waypoint.GUID);
            if (exists == null)
            {
                await AddWaypoint(waypoint);
                return true;
            }
            else if (exists.CheckIfEqual(waypoint) == false)
            {
                // Check if date is greater
                if (exists.LastUpdatedTicks < waypoint.LastUpdatedTicks)
                {
                    // Copies onto the stored object so its primary key is kept. GUID needs no copy
                    // because the lookup matched on it.
                    exists.Description = waypoint.Description;
                    exists.WayPointType = waypoint.WayPointType;
                    exists.Name = waypoint.Name;
                    exists.Lat = waypoint.Lat;
                    exists.Lng = waypoint.Lng;
                    exists.OwnerGUID = waypoint.OwnerGUID;
                    exists.IconSource = waypoint.IconSource;
                    exists.Rotation = waypoint.Rotation;
                    exists.AllowGroupEdits = waypoint.AllowGroupEdits;
                    exists.AllowGroupReShare = waypoint.AllowGroupReShare;
                    exists.LastUpdatedTicks = waypoint.LastUpdatedTicks;
                    exists.GroupGUIDList = waypoint.GroupGUIDList;
                    await UpdateWaypoint(exists);
                    return true;
                }

                else if (waypoint.WayPointType != "SystemCreated")
                {
                    // Update site B so they have your version, not theirs
                    App.LocationSharing.SendWaypointorRoute(exists, null, "");
                }
            }
        }
        catch (Exception e)
        {

        }
        return false;
    }
    public async Task<IEnumerable<LogEntry>> GetLogEntries(string searchText = null)
    {
        try
        {
            // Loads every entry with its children. Sorting and searching then happen in memory.
            var LogEntries = await _connection.GetAllWithChildrenAsync<LogEntry>();
            LogEntries = LogEntries.OrderByDescending(e => e.DateTicks.Ticks).ToList(); // Do it locally

            if (searchText != null)
            {
                // Search keeps an entry if any of TextBody, District, Name or Tags contains the
                // lowercased text, newest first.
                LogEntries = LogEntries.Where(
                s => (s.TextBody.ToLower().Contains(searchText.ToLower()) ||
                        s.District.ToLower().Contains(searchText.ToLower()) ||
                        s.Name.ToLower().Contains(searchText.ToLower()) ||
                        s.Tags.ToLower().Contains(searchText.ToLower())
                    )).OrderByDescending(e => e.DateTicks.Ticks).ToList<LogEntry>();

                return LogEntries;
            }
            // Reached only without searchText.
            if (LogEntries == null)
            {
                return new List<LogEntry>();
            }
            return LogEntries;
        }
        catch (Exception e)
        {
            // The fallback creates the table and returns all entries with children, unsorted and
            // unfiltered.
            await _connection.CreateTableAsync<LogEntry>();
            return await _connection.GetAllWithChildrenAsync<LogEntry>();
        }



    }

    /// <summary>
    /// A LocalId of 0 is the int default, meaning the entry has never been inserted. Any other
    /// value is treated as an existing row, so callers must keep the LocalId they loaded.
    /// </summary>
    public async Task AddorUpdateLog(LogEntry log)
    {
        if (log.LocalId == 0)
        {
            await _connection.InsertWithChildrenAsync(log);
        }
        else
        {
            await UpdateLogEntry(log);
        }
    }
    /// <summary>
    /// Scans the newest-first list from GetLogEntries, so if several entries share a GUID, the
    /// newest one is returned.
    /// </summary>
    public async Task<object> FindLogEntry(string guid)
    {
        IEnumerable<LogEntry> boundariesIEnumerable = await GetLogEntries();
        var boundaryList = boundariesIEnumerable;
        foreach (LogEntry bound in boundaryList)
        {
            if (bound.GUID == guid)
            {
                return bound;
            }
        }
        return null;
    }
    public async Task DeleteLogEntry(LogEntry log)
    {
        await _connection.DeleteAsync(log);
    }

    public async Task UpdateLogEntry(LogEntry log)
    {
        await _connection.UpdateWithChildrenAsync(log);
    }

    public async Task<IEnumerable<Route>> GetRoutes()
    {
        return await _connection.GetAllWithChildrenAsync<Route>();
    }

    public async Task UpdateRoute(Route route)
    {
        await _connection.UpdateWithChildrenAsync(route);
    }

    public async Task AddRoute(Route route)
    {
        try
        {
            // A null route is ignored without an error.
            if (route == null)
            {
                return;
            }

            // First check if the route already exists
            await _connection.RunInTransactionAsync(conn =>
            {
                // The lookup and the write run in one transaction, so the GUID check and the
                // insert or update happen together.
                var existingRoute = conn.Table<Route>().FirstOrDefault(r => r.GUID == route.GUID);
                if (existingRoute != null)
                {
                    // Route already exists, set LocalId to id of existing route and update
                    route.LocalId = existingRoute.LocalId;
                    // Copying the stored LocalId makes Update replace that row instead of adding a
                    // duplicate.
                    conn.Update(route);
                }
                else
                {
                    // Insert the route first (without waypoints)
                    conn.Insert(route);
                    // Reads the row back by GUID to learn its LocalId. The relationship write
                    // below needs that key.
                    var insertedRoute = conn.Table<Route>().FirstOrDefault(r => r.GUID == route.GUID);
                    if (insertedRoute != null)
                    {
                        route.LocalId = insertedRoute.LocalId;
                    }
                }
            });
            
            // Now that we have a valid LocalId, update with children
            if (route.Waypoints != null && route.Waypoints.Count > 0)
            {
                await _connection.UpdateWithChildrenAsync(route);
            }
        }
        catch (Exception ex)
        {
            throw;
        }
    }
    /// <summary>
    /// Matches by GUID. An incoming copy with higher LastUpdatedTicks overwrites the stored one and
    /// returns true. For example, stored 500 and incoming 700 overwrites, while stored 700 and
    /// incoming 500 sends the stored copy back. Equal ticks with different content do nothing, and
    /// every error returns false.
    /// </summary>
    public async Task<bool> AddRouteifMissing(Route route)
    {
        try
        {
            Route exists = null;
            try
            {
                IEnumerable<Route> routesIEnumerable = await _connection.GetAllWithChildrenAsync<Route>(i => i.GUID == route.GUID);
                // First throws InvalidOperationException on an empty result. That exception is the
                // "not stored" signal handled below.
                exists = routesIEnumerable.First();
            }
            catch (ArgumentNullException e)
            {
                // Passes if not exists
            }
            catch (InvalidOperationException)
            {
                // Pass if doesn't exist
            }
            if (exists == null)
            {
                await _connection.InsertWithChildrenAsync(route);
                return true;
            }
            else if (exists.CheckIfEqual(route) == false)
            {
                // Check if date is greater
                if (exists.LastUpdatedTicks < route.LastUpdatedTicks)
                {
                    exists.Description = route.Description;
                    exists.Name = route.Name;
                    exists.Lat = route.Lat;
                    exists.Lng = route.Lng;
                    exists.OwnerGUID = route.OwnerGUID;
                    exists.AllowGroupEdits = route.AllowGroupEdits;
                    exists.AllowGroupReShare = route.AllowGroupReShare;
                    exists.LastUpdatedTicks = route.LastUpdatedTicks;
                    exists.SharedGroupsGUID = route.SharedGroupsGUID;
                    // Replacing Waypoints lets UpdateWithChildrenAsync rewrite the route's
                    // waypoint links from the incoming copy.
                    exists.Waypoints = route.Waypoints;
                    exists.District = route.District;
                    exists.Tags = route.Tags;
                    await UpdateRoute(exists);
                    return true;
                }
                else if (exists.LastUpdatedTicks != route.LastUpdatedTicks)
                {
                    // Update site B so they have your version, not theirs
                    App.LocationSharing.SendWaypointorRoute(null, exists, "");
                }
            }
        }
        catch (Exception e)
        {

        }
        return false;
    }
    public async Task DeleteRoute(Route route)
    {
        await _connection.DeleteAsync(route);
    }
    public async Task<IEnumerable<NoaaTideStations>> GetTideStations(string searchString = "", string stationID = "")
    {
        try
        {
            // A non-empty stationID takes priority and matches id exactly, ignoring case. An empty
            // searchString returns all stations by name; otherwise name or state must contain the
            // text, ordered by state.
            if (stationID != "")
            {
                return await _connection.Table<NoaaTideStations>().Where(s => s.id.ToLower() == stationID.ToLower()).ToListAsync();
            }
            else if (searchString == "")
            {
                return await _connection.Table<NoaaTideStations>().OrderBy(x => x.name).ToListAsync();
            }

            return await _connection.Table<NoaaTideStations>().Where(s => s.name.ToLower().Contains(searchString.ToLower()) || s.state.ToLower().Contains(searchString.ToLower())).OrderBy(x => x.state).ToListAsync();
        }
        catch (SQLiteException e)
        {
            // A SQLite error gives null, not an empty list, so callers must check for null.
            return null;
        }
    }
    public async Task<IEnumerable<NoaaTideStations>> GetStationsInArea(double lat, double lng, double radius = .5d)
    {
        try
        {
            // The box is radius degrees on each side of the absolute coordinates, with strict
            // bounds. For example, lat 40 and radius 0.5 keeps stations whose absolute latitude is
            // between 39.5 and 40.5.
            double upper_lat = Math.Abs(lat) + (double)radius;
            double lower_lat = Math.Abs(lat) - (double)radius;
            double upper_lng = Math.Abs(lng) + (double)radius;
            double lower_lng = Math.Abs(lng) - (double)radius;
            var stationPickerList = await _connection.Table<NoaaTideStations>().Where(
                s => (Math.Abs(s.lat) < upper_lat && Math.Abs(s.lat) > lower_lat) && (Math.Abs(s.lng) < upper_lng && Math.Abs(s.lng) > lower_lng)).OrderBy(x => x.state).ToListAsync();
            
            // An empty box widens by 0.5 and searches again. Starting at 0.5, the radii tried are
            // 1.0, 1.5, 2.0, 2.5 and 3.0, then it stops because 3 is not below 3. A null from a
            // deeper call passes through the ?. operator.
            if (stationPickerList.Count() < 1 && radius < 3)
            {
                stationPickerList = (await GetStationsInArea(lat, lng, radius + 0.5d))?.ToList();
            }
            return stationPickerList;
        }
        catch (SQLiteException e)
        {
            return null;
        }

    }
    public async void InsertTideStations(List<NoaaTideStations> tideStations)
    {
        foreach (var station in tideStations)
        {
            try
            {

                // Skips stations whose id is already stored. After a SQLite error the table is
                // created, but the station that failed is not retried.
                if (await _connection.Table<NoaaTideStations>().Where(
                    s => s.id.Equals(station.id)
                    ).CountAsync() == 0)
                {
                    await _connection.InsertAsync(station);
                }
            }
            catch (SQLiteException e)
            {
                await _connection.CreateTableAsync<NoaaTideStations>();
            }
        }
    }
    /// <summary>
    /// Two predictions count as the same when their timestamps have identical Ticks. This is a
    /// linear scan of the list.
    /// </summary>
    bool ContainsLog(TidePrediction date, List<TidePrediction> tides)
    {
        foreach (TidePrediction tide in tides)
        {
            if (tide.t.Ticks == date.t.Ticks)
            {
                return true;
            }
        }
        return false;
    }
    public async Task<List<TidePrediction>> GetTidePrediction(NoaaTideStations station, DateTime startDate, DateTime endDate)
    {
        try
        {
            // Selects predictions whose StationBlob contains the station id, loaded with their
            // children.
            var items = await _connection.GetAllWithChildrenAsync<TidePrediction>(e => e.StationBlob.Contains(station.id));
            var filtered_list = new List<TidePrediction>();
            foreach (var item in items)
            {
                try
                {
                    if (item.Station != null && station != null)
                    {
                        // The range is by calendar date and includes both ends. For example, start
                        // 3 Jan 18:00 and end 4 Jan 06:00 keeps everything dated 3 and 4 Jan.
                        if (item.t.Date >= startDate.Date)
                        {
                            if (item.t.Date <= endDate.Date)
                            {
                                if (!ContainsLog(item, filtered_list))
                                {
                                    filtered_list.Add(item);
                                }
                                else
                                {
                                   // When a timestamp repeats, the first one seen is kept and the
                                   // later copy is deleted from the database.
                                   DeleteTidePrediction(item);
                                }
                            }
                        }
                    }
                }
                catch (Exception e) { } // nothings breaks from not having the item

            }
            // Returned in ascending time order. Any outer failure gives an empty list instead.
            filtered_list.Sort((u1, u2) => DateTime.Compare(u1.t, u2.t));
            return filtered_list;
        }
        catch (Exception e)
        {
            return new List<TidePrediction>();
        }
    }

    /// <summary>
    /// Called by GetTidePrediction to drop repeated timestamps while it filters.
    /// </summary>
    public void DeleteTidePrediction(TidePrediction tide)
    {
        try
        {
            _connection.DeleteAsync(tide);
        }
        catch (Exception e) 
        {
        
        }
    }
    public async void InsertTidePrediction(List<TidePrediction> tidePredictions)
    {
        try
        {
            
            // The first and last elements set the station and the time span, so the list is
            // expected in time order. An empty list throws here, the error is caught, and nothing
            // is inserted.
            var tides = await GetTidePrediction(tidePredictions[0].Station, tidePredictions[0].t, tidePredictions[tidePredictions.Count - 1].t);
            foreach (var tide in tidePredictions)
            {
                // An incoming prediction is skipped when one with the same exact Ticks is already
                // stored within that span.
                if (tides.FirstOrDefault(e => e.t.Ticks == tide.t.Ticks) == null)
                {

                    await _connection.InsertWithChildrenAsync(tide);
                }
            }
        }
        catch (Exception e)
        {
        }
    }
    public void DeleteAllTides()
    {
        // Removes predictions for every station, not just one.
        _connection.DeleteAllAsync<TidePrediction>();
    }
    public async Task<IEnumerable<Group>> GetGroups(string searchText = null, string wayPointShare = null)
    {
        try
        {
            var GroupEntries = await _connection.GetAllWithChildrenAsync<Group>();

            // searchText wins over wayPointShare. Both filters run in memory over all groups
            // loaded with children, and the result is evaluated lazily when the caller enumerates
            // it.
            if (searchText != null)
            {
                return GroupEntries.Where(s => s.GroupName.ToLower().Contains(searchText.ToLower()) || s.Description.ToLower().Contains(searchText.ToLower())
                );
            }
            if (wayPointShare != null)
            {
                return GroupEntries.Where(s => s.SharedFeaturesBlob.ToLower().Contains(wayPointShare.ToLower()));
            }
            if (GroupEntries == null)
            {
                return new List<Group>();
            }
            return GroupEntries;
        }
        catch (Exception e)
        {
            await _connection.CreateTableAsync<Group>();
            return await _connection.GetAllWithChildrenAsync<Group>();
        }



    }

    public async Task<Group> GetGroup(int? id = null, string searchGUID = null)
    {
        try
        {
            var GroupEntries = await _connection.GetAllWithChildrenAsync<Group>();

            // id is checked before searchGUID, and when neither is given the result is null. First
            // throws when nothing matches, and the catch turns that into null.
            if (id != null)
            {
                return GroupEntries.Where(s => s.LocalId == id
                ).First<Group>();
            }
            if (searchGUID != null)
            {
                return GroupEntries.Where(s => s.GUID == searchGUID
                ).First<Group>();
            }
            return null;

        }
        catch (Exception e)
        {
            // Group doesn't exist locally
            return null;
        }



    }
    public async Task UpdateGroupsFromWeb(List<Group> groups)
    {
        // Groups are merged one at a time, each after the previous has finished.
        foreach (var group in groups)
        {
            await UpdateGroupFromWeb(group);
        }
    }
    public async Task UpdateGroupFromWeb(Group group)
    {
        // A server group that matches a stored GUID keeps the local LocalId, DisplayCallout and
        // LoadOnMap. The saved Members list is the local one, so only locally stored members are
        // kept, and the server copy contributes each matching member's LocationInfo.
        IEnumerable<Group> localGroupList = await GetGroups();
        foreach (Group g in localGroupList)
        {
            if (group.GUID == g.GUID)
            {
                group.LocalId = g.LocalId;
                group.DisplayCallout = g.DisplayCallout;
                group.LoadOnMap = g.LoadOnMap;
                // Merge members data so location isn't lost
                foreach (var member in g.Members)
                {
                    foreach (var member1 in group.Members)
                    {
                        // Matches the local member to the server member by GUID.
                        if (member.GUID == member1.GUID)
                        {
                            member.LocationInfo = member1.LocationInfo;
                        }
                    }
                }

                group.Members = g.Members;
               await UpdateGroup(group);
                return;
            }
        }
        // It's missing, so add; awaited, so a caller reading the groups next finds it
        await AddGroup(group);
    }
    public async Task UpdateGroup(Group group)
    {
        // Inserts when no row has the group's key and replaces the row otherwise, together with
        // its children. Both the merge and the location update save through this.
        await _connection.InsertOrReplaceWithChildrenAsync(group);
    }
    public async void UpdateUserLocation(LocationResponseMessage locationResponse)
    {
        // For each listed group, finds the member whose GUID matches and stores the new
        // LocationInfo. MembersBlob is a text check done first. A missing group comes back as null
        // and throws, and the catch moves on to the next GUID.
        foreach (var group_guid in locationResponse.GroupGUIDs)
        {
            try
            {
                var group = await GetGroup(null, group_guid);
                if (group.MembersBlob.Contains(locationResponse.UserGUID))
                {
                    var member = group.Members.FirstOrDefault(e => e.GUID == locationResponse.UserGUID);
                    if (member != null)
                    {
                        member.LocationInfo = locationResponse.LocationMessageInfo;
                        await UpdateGroup(group);
                    }
                }
            }
            catch (Exception e)
            {
                // pass
            }
        }
    }
    public Task AddGroup(Group group)
    {
        return _connection.InsertWithChildrenAsync(group);
    }
    public void DeleteGroup(Group group)
    {
        // recursive: true also deletes related rows, as far as the cascade settings on Group's
        // relationships allow.
        _connection.DeleteAsync(group, recursive: true); // Deletes all items
    }
    public async Task DeleteAllGroups()
    {
        await _connection.DeleteAllAsync<Group>();
    }
    /// <summary>
    /// Modes are checked in order. GetUnsentMsg returns this user's unsent messages from every
    /// group and ignores groupGUID. messageGUIDExists returns that one message in the group. A
    /// non-blank searchText filters the group in memory. Otherwise all of the group's messages are
    /// returned by SentTime.
    /// </summary>
    public async Task<IEnumerable<ChatMessage>> GetChatMessages(string groupGUID, string searchText = "", string messageGUIDExists = "", bool GetUnsentMsg = false)
    {
        try
        {
            if (GetUnsentMsg == true)
            {
                return await _connection.GetAllWithChildrenAsync<ChatMessage>(
                s => (s.Sent == false && s.User == App.AppSettings.UserSub));
            }


            if (messageGUIDExists != "")
            {
                return await _connection.GetAllWithChildrenAsync<ChatMessage>(
                s => (s.GUID == messageGUIDExists && s.GroupGUID == groupGUID));
            }

            var LogEntries = await _connection.GetAllWithChildrenAsync<ChatMessage>();

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // Null MessageData and Tags are guarded, and a message also matches when its GUID
                // equals the search text exactly.
                return LogEntries.Where(
                s => (
                s.GroupGUID == groupGUID &&
                        (s.MessageString.ToLower().Contains(searchText.ToLower()) ||
                        (!string.IsNullOrEmpty(s.MessageData) && s.MessageData.ToLower().Contains(searchText.ToLower())) ||
                        (!string.IsNullOrEmpty(s.Tags) && s.Tags.ToLower().Contains(searchText.ToLower())) ||
                        s.User.ToLower().Contains(searchText.ToLower()) ||
                        s.Vessel.ToLower().Contains(searchText.ToLower()) ||
                        s.GUID == searchText
                    ))).OrderBy(map => map.SentTime);
            }
            if (LogEntries == null)
            {
                return new List<ChatMessage>();
            }
            var db = LogEntries.Where(
                s => (s.GroupGUID == groupGUID)).OrderBy(map => map.SentTime);
            return db;

        }
        catch (Exception e)
        {
            // The fallback creates the table and returns every message from every group,
            // unfiltered.
            await _connection.CreateTableAsync<ChatMessage>();
            return await _connection.GetAllWithChildrenAsync<ChatMessage>();
        }
    }
    public async void InsertChatMessage(ChatMessage message)
    {
        // Uses the GUID mode of GetChatMessages to tell a new message from one already stored in
        // the same group.
        var exists = await GetChatMessages(message.GroupGUID, "", message.GUID);
        if (exists.ToList().Count == 0)
        {
            // Notifications are raised only for messages from other users, and they run on the
            // main thread.
            if (message.User != App.AppSettings.UserSub)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (message.MessageContentType == "text")
                    {
                        if (App.NotificationHandler is not null)
                        {
                            App.NotificationHandler.Invoke(this, new Notification { Message = message.Vessel + ": " + message.MessageString, NotificationType = "ChatMessage", NotificationFile = message.GroupGUID, Timeout = 15 });
                        }

                    }
                    else if (message.MessageContentType == "announcement")
                    {
                        // SentTime is read as milliseconds since 1970-01-01 UTC. A SentTime of 0
                        // gives 1970, which is older than three days, so no notification is sent.
                        DateTimeOffset dateTime = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc).AddMilliseconds(message.SentTime);
                        bool pushnotification = true;
                        if (DateTimeOffset.UtcNow.AddDays(-3) > dateTime)
                        {
                            pushnotification = false;
                        }

                        // With the "All" filter every recent announcement is shown. Otherwise
                        // MessageString must contain the filter text. A stale announcement also
                        // fails the second test, because pushnotification is false there too.
                        if (App.AppSettings.AnnouncementFilter == "All" & pushnotification)
                        {
                            if (App.NotificationHandler is not null)
                            {
                                App.NotificationHandler.Invoke(this, new Notification { Message = "Announcement: " + message.MessageData, Timeout = 0 });
                            }
                        }
                        else if (message.MessageString.Contains(App.AppSettings.AnnouncementFilter) & pushnotification)
                        {
                            if (App.NotificationHandler is not null)
                            {
                                App.NotificationHandler.Invoke(this, new Notification { Message = "Announcement: " + message.MessageData, Timeout = 0 });
                            }
                        }
                    }
                    else
                    {
                        if (App.NotificationHandler is not null)
                        {
                            App.NotificationHandler.Invoke(this, new Notification { Message = message.Vessel + ": Incoming Media Message", NotificationType = "ChatMessage", NotificationFile = message.GroupGUID, Timeout = 15 });
                        }

                    }

                });
            }

            _connection.InsertWithChildrenAsync(message);
        }
        else
        {
            // Copying the stored localID makes the update target the existing row instead of
            // adding a new one.
            message.localID = exists.First().localID;
            _connection.UpdateWithChildrenAsync(message);
        }
    }
}
