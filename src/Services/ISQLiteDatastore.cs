/*
 * Declares the storage contract for the app's local data: map tile databases and overlays,
 * boundaries, settings, track lines and points, waypoints, log entries, routes, tide stations and
 * predictions, groups and chat messages. Most members return a Task, so callers await them. A few
 * bulk inserts, deletes and checks are void, so callers have no task to await or to watch for
 * failure. ConvertPoints is also synchronous, returning a CoordinateSharp Coordinate directly from
 * a model Point.
 */
namespace BrideZa.Services;


public interface ISQLiteDatastore
{

    /// <summary>
    /// searchText defaults to null, so callers can omit it; GetLocalMapsAsync below has no default
    /// and always needs an argument.
    /// </summary>
    public Task<IEnumerable<Models.MBTileMaps>> GetMapsAsync(string searchText = null);
    public Task<IEnumerable<Models.MBTileMaps>> GetLocalMapsAsync(string searchText);
    public Task<IEnumerable<Models.MBTileMaps>> GetOverlayMapsAsync();
    public Task<Models.MBTileMaps> GetMap(int id);
    public Task<Models.MBTileMaps> GetMapGUID(string GUID);
    public Task AddMap(Models.MBTileMaps mbtiledb);
    public Task UpdateMap(Models.MBTileMaps mbtiledb);
    public Task UpdateMapList(List<Models.MBTileMaps> maps);
    public Task DeleteMap(Models.MBTileMaps mbtiledb);
    public Task<string> GetMbtilesStyleSheet(string stylesStorageKey);
    /// <summary>
    /// Synchronous and void, unlike the map members around it, so callers get no task to await and
    /// no result to check.
    /// </summary>
    public void CheckLocalMaps();
    /// <summary>
    /// Takes a whole batch of maps and reports the outcome as one bool, not one result per map.
    /// </summary>
    public Task<bool> AddMapIfMissing(IEnumerable<Models.MBTileMaps> new_maps);
    public Task LoadDefaultMapOverlays(Models.MapRecommendationLists mapRecommendation);

    //Manage Boundaries
    public Task<IEnumerable<Models.Boundaries>> GetBoundaries();

    public Task AddBoundary(Models.Boundaries boundary);
    public Task<Models.Boundaries> FindBoundary(string guid);
    /// <summary>
    /// Unlike the other boundary members this batch add is void, so it can't be awaited.
    /// </summary>
    public void AddIfMissing(IEnumerable<Models.Boundaries> new_bounds);
    public Task DeleteBoundary(Models.Boundaries boundary);
    public Task UpdateBoundary(Models.Boundaries boundary);

    //Projections
    public CoordinateSharp.Coordinate ConvertPoints(Models.Point PointOrigin);
    public Task<IEnumerable<Models.Boundaries>> BoundarySearch(string searchText);

    //Manage Settings
    public Task<Models.Settings> GetSetting(int id);
    public Task UpdateSetting(Models.Settings setting);
    /// <summary>
    /// Takes no argument and returns the created Settings, unlike the other Add members, which take
    /// the object to store.
    /// </summary>
    public Task<Models.Settings> AddSetting();

    //Manage TrackLines
    public Task<IEnumerable<Models.TrackLines>> GetTrackLines();
    public Task UpdateTrackLine(Models.TrackLines trackline);
    public Task<Models.TrackLines> FindTrackline(string guid);
    public Task AddTrackLine(Models.TrackLines trackline);
    public Task DeleteTrackLine(Models.TrackLines trackline);


    //Manage TrackPoints
    public Task AddTrackPoint(TrackPoint trackline);
    /// <summary>
    /// date is optional and nullable, so omitting it passes null.
    /// </summary>
    public Task<IEnumerable<TrackPoint>> GetTrackLinePoints(string GUID, DateTime? date = null);
    public Task DeleteTrackPoint(TrackPoint trackPoint);
    public Task<IEnumerable<TrackPoint>> GetAllTrackPoints();
    //manage waypoints
    public Task<IEnumerable<Models.Waypoint>> GetWaypoints(bool systemWaypoints = false);
    public Task UpdateWaypoint(Models.Waypoint waypoint);
    public Task AddWaypoint(Models.Waypoint waypoint);

    public Task<bool> AddWayPointIfMissing(Models.Waypoint waypoint);
    public Task DeleteWaypoint(Models.Waypoint waypoint);

    //Manage Logs
    public Task<IEnumerable<Models.LogEntry>> GetLogEntries(string searchText = null);
    public Task AddorUpdateLog(Models.LogEntry log);
    /// <summary>
    /// Returns object rather than LogEntry, so callers must cast the result before using it as a
    /// log entry.
    /// </summary>
    public Task<object> FindLogEntry(string guid);
    public Task DeleteLogEntry(Models.LogEntry log);
    public Task UpdateLogEntry(Models.LogEntry log);

    //Manage Routes
    public Task<IEnumerable<Models.Route>> GetRoutes();
    public Task UpdateRoute(Models.Route route);
    public Task AddRoute(Models.Route route);
    public Task<bool> AddRouteifMissing(Models.Route route);
    public Task DeleteRoute(Models.Route route);


    // Tide Stations
    public Task<IEnumerable<Models.NoaaTideStations>> GetTideStations(string searchString = "", string stationID = "");
    /// <summary>
    /// radius defaults to 1 when omitted; the signature does not state its unit.
    /// </summary>
    public Task<IEnumerable<Models.NoaaTideStations>> GetStationsInArea(double lat, double lng, double radius = 1);
    /// <summary>
    /// This and the other tide writes below are void, so callers can't await them or see failures
    /// through a task.
    /// </summary>
    public void InsertTideStations(List<Models.NoaaTideStations> tideStations);
    public Task<List<Models.TidePrediction>> GetTidePrediction(Models.NoaaTideStations station, DateTime startDate, DateTime endDate);
    public void InsertTidePrediction(List<Models.TidePrediction> tidePrediction);
    public void DeleteAllTides();

    //Groups
    public Task<IEnumerable<Models.Group>> GetGroups(string searchText = null, string wayPointShare = null);
    /// <summary>
    /// Both lookups are optional and nullable, so a call can pass an integer id, a GUID string,
    /// both or neither.
    /// </summary>
    public Task<Models.Group> GetGroup(int? id = null, string GUID = null);
    public Task UpdateGroupsFromWeb(List<Models.Group> groups);
    public Task UpdateGroupFromWeb(Models.Group groups);
    public Task UpdateGroup(Models.Group group);
    public Task AddGroup(Models.Group group);
    /// <summary>
    /// This and DeleteGroup are void, while DeleteAllGroups below returns a Task.
    /// </summary>
    public void UpdateUserLocation(Models.LocationResponseMessage locationResponse);
    public void DeleteGroup(Models.Group group);

    public Task DeleteAllGroups();

    //Chats
    public Task<IEnumerable<Models.ChatMessage>> GetChatMessages(string groupGUID, string searchText = "", string messageGUIDExists = "", Boolean GetUnsentMsg = false);

    /// <summary>
    /// Void, so the insert can't be awaited, unlike the task-returning chat read above.
    /// </summary>
    public void InsertChatMessage(Models.ChatMessage group);





}
