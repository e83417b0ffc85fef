/*
 * Backs the route editor: it takes a route passed in navigation as JSON, loads every stored
 * waypoint with its distance from the device, and keeps an ordered list of the route's own
 * waypoints for the page to edit. ApplyQueryAttributes must run first; it sets RouteEdit and
 * starts LoadRouteWaypoints. That load fills WaypointList and AllWaypoints and only then sets the
 * flag that lets UpdateRouteWaypoints write the list back into RouteEdit.Waypoints as GUIDs.
 * Adding and removing keep Order equal to the list index; SaveRoute stores the route and
 * ExportGeoJson writes it to a shareable file. The chosen colour name lives in one field shared by
 * RouteEdit, SelectedColorName and SelectedColor.
 */
using BrideZa.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Internals;
using System.Threading.Tasks;
using Microsoft.Maui.Media;
using System.IO;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace BrideZa.ViewModels
{
    public class EditRouteViewModel : BaseViewModel, IQueryAttributable
    {
        /// <summary>
        /// The route's waypoints in route order, with each entry's Order equal to its index.
        /// LoadRouteWaypoints clears and refills this instance rather than replacing it.
        /// </summary>
        private ObservableCollection<Waypoint> waypointList = new();
        /// <summary>
        /// Every stored waypoint, offered for adding, and replaced by a new collection on each
        /// load. Route entries are the same objects as these, so Order and Distance set on one show
        /// in the other.
        /// </summary>
        private ObservableCollection<Waypoint> allWaypoints = new();
        /// <summary>
        /// Set by UpdateRouteWaypoints once the list has been written back into the route; nothing
        /// here sets it back to false.
        /// </summary>
        public bool HasBeenModified { get; private set; }

        private Microsoft.Maui.Graphics.Converters.ColorTypeConverter colorTypeConverter = new Microsoft.Maui.Graphics.Converters.ColorTypeConverter();
        /// <summary>
        /// The colour name shared by the picker and the route; SaveRoute copies it into
        /// RouteEdit.ColorLine.
        /// </summary>
        private string _selectedColorName = "Black";
        /// <summary>
        /// False until LoadRouteWaypoints finishes without an exception. While it is false,
        /// UpdateRouteWaypoints does nothing, so edits made during loading stay only in
        /// WaypointList.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Set from the "isNew" query value. When true, the incoming route's LocalId is forced to 0
        /// so SaveRoute adds the route instead of updating it.
        /// </summary>
        public bool _isNew = false;
        /// <summary>
        /// Set while SaveRoute runs; a second call that finds it set waits once and may give up.
        /// </summary>
        private bool _saveLock = false;
        Route routeEdit;


        public EditRouteViewModel()
        {
        }

        /// <summary>
        /// Fallback route with a fresh GUID, used whenever the navigation query holds no usable
        /// route. Assigning through RouteEdit raises the change events and copies ColorLine into
        /// the selected colour. LocalId is not set here, and SaveRoute takes the add path when it
        /// is 0 or less.
        /// </summary>
        private void InitializeDefaultRoute()
        {
            RouteEdit = new Route
            {
                GUID = Guid.NewGuid().ToString(),
                Name = "New Route",
                Description = "",
                Waypoints = new List<string>(),
                ColorLine = "Black",
                LoadOnMap = false
            };
            Title = RouteEdit.Name;
            _selectedColorName = RouteEdit.ColorLine; // Ensure the selected color is initialized
        }

        /// <summary>
        /// Called by Shell navigation with the query values. Every path ends with a non-null
        /// RouteEdit: a missing "route" key, a null value, and JSON that deserializes to null or
        /// throws all fall back to InitializeDefaultRoute. The route value is read with ToString,
        /// so it must already be the route's JSON text.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            try
            {
                _isNew = false; // Reset to default
                if (query != null && query.ContainsKey("isNew"))
                {
                    // Only a real bool counts; a string such as "true" leaves _isNew false.
                    _isNew = query["isNew"] is bool isNew ? isNew : false;
                }

                if (query != null && query.ContainsKey("route"))
                {
                    var routeObj = query["route"];
                    if (routeObj != null)
                    {
                        string sRoute = routeObj.ToString();

                        try
                        {
                            var deserializedRoute = JsonConvert.DeserializeObject<Route>(sRoute);

                            if (deserializedRoute != null)
                            {
                                // If this is supposed to be a new route, reset the ID to 0
                                if (_isNew)
                                {
                                    deserializedRoute.LocalId = 0;
                                }

                                // Initialize waypoints list if it doesn't exist
                                if (deserializedRoute.Waypoints == null)
                                {
                                    deserializedRoute.Waypoints = new List<string>();
                                }

                                // Ensure color property is set
                                if (string.IsNullOrEmpty(deserializedRoute.ColorLine))
                                {
                                    deserializedRoute.ColorLine = "Black";
                                }

                                RouteEdit = deserializedRoute;
                                Title = RouteEdit.Name ?? "New Route"; // Safe access to Name property
                                _selectedColorName = RouteEdit.ColorLine; // Initialize the selected color
                            }
                            else
                            {
                                InitializeDefaultRoute();
                            }
                        }
                        catch (Exception ex)
                        {
                            InitializeDefaultRoute();
                        }
                    }
                    else
                    {
                        InitializeDefaultRoute();
                    }
                }
                else
                {
                    InitializeDefaultRoute();
                }

                // Set initialized flag to false initially - will be set to true after loading waypoints
                _isInitialized = false;

                // Now that RouteEdit is initialized, we can safely load waypoints
                LoadRouteWaypoints();
            }
            catch (Exception ex)
            {
                // Ensure we at least have a default route
                InitializeDefaultRoute();
                // Reached if anything above throws. The reload returns at once if a load is
                // already running, because of the _isLoadingWaypoints guard.
                LoadRouteWaypoints();
            }
        }

        /// <summary>
        /// Setting the route raises its change event. When the new route has a colour, that colour
        /// moves into the selected colour; a route with an empty ColorLine keeps the previous
        /// selection.
        /// </summary>
        public Route RouteEdit
        {
            get { return routeEdit; }
            set
            {
                routeEdit = value;
                OnPropertyChanged("RouteEdit");

                // Update selected color when route is loaded
                if (routeEdit != null && !string.IsNullOrEmpty(routeEdit.ColorLine))
                {
                    _selectedColorName = routeEdit.ColorLine;
                    OnPropertyChanged("SelectedColorName");
                    OnPropertyChanged("SelectedColor");
                }
            }
        }

        public ObservableCollection<Waypoint> WaypointList
        {
            get => waypointList;
            set
            {
                waypointList = value;
                OnPropertyChanged(nameof(WaypointList));
                OnPropertyChanged(nameof(HasNoWaypoints));
            }
        }

        public ObservableCollection<Waypoint> AllWaypoints
        {
            get => allWaypoints;
            set
            {
                allWaypoints = value;
                OnPropertyChanged(nameof(AllWaypoints));
            }
        }

        /// <summary>
        /// True for a null or empty list. Nothing stores this value, so each change to the list has
        /// to raise its change event, as the add, remove and load paths do.
        /// </summary>
        public bool HasNoWaypoints => waypointList == null || waypointList.Count == 0;

        /// <summary>
        /// Guards LoadRouteWaypoints against a second run while one is awaiting the store; a second
        /// call returns without loading.
        /// </summary>
        private bool _isLoadingWaypoints = false;

        /// <summary>
        /// Writes the list back into the route as GUIDs in list order; for example, entries A, B, A
        /// give Waypoints [A, B, A]. It makes no change until loading has completed, so the route
        /// is not overwritten with a half-filled list. An exception is swallowed and leaves
        /// HasBeenModified as it was.
        /// </summary>
        public void UpdateRouteWaypoints()
        {
            if (!_isInitialized)
                return; // Skip updates until we're fully initialized

            try
            {
                // Ensure RouteEdit is initialized
                if (RouteEdit.Waypoints == null)
                {
                    RouteEdit.Waypoints = new List<string>();
                }

                // Convert WaypointList to GUID list
                RouteEdit.Waypoints = waypointList.Select(w => w.GUID).ToList();

                // Trigger property change for UI updates
                OnPropertyChanged(nameof(HasNoWaypoints));

                // Mark route as modified
                HasBeenModified = true;
            }
            catch (Exception ex)
            {
                // Handle error gracefully
            }
        }

        /// <summary>
        /// Appends a waypoint at the end of the route. Null is ignored and any exception is
        /// swallowed, so callers get no signal of failure.
        /// </summary>
        public void AddRouteWaypoints(Waypoint waypoint)
        {
            try
            {
                if (waypoint == null)
                {
                    return;
                }

                // Order is one more than the highest Order in the list. For example, adding
                // to a list of 3 items gives Order 3. RemoveRouteWaypoints matches on this value,
                // not on the GUID.
                waypoint.Order = waypointList.Count == 0 ? 0 : waypointList.Max(w => w.Order) + 1; // Set the order past the highest in use
                waypointList.Add(waypoint);

                OnPropertyChanged(nameof(WaypointList));
                OnPropertyChanged(nameof(HasNoWaypoints));

                // Update the route with the new waypoint
                UpdateRouteWaypoints();
            }
            catch (Exception ex)
            {
                // Ignore
            }

        }

        /// <summary>
        /// Removes the entry whose Order matches the given waypoint's Order; a waypoint whose Order
        /// matches nothing is ignored.
        /// </summary>
        public void RemoveRouteWaypoints(Waypoint waypoint)
        {
            try
            {
                if (waypoint == null)
                {
                    return;
                }

                // Matches by Order instead of by GUID or reference, so a waypoint that appears
                // twice in a route can be told apart. Orders are renumbered after a removal, so
                // they stay the list positions.
                Waypoint foundWaypoint = waypointList.FirstOrDefault(w => w.Order == waypoint.Order);

                if (foundWaypoint != null)
                {
                    WaypointList.Remove(foundWaypoint);
                    // Renumbers from 0 so Order keeps matching the index; for example, removing
                    // Order 1 from 0, 1, 2 leaves orders 0, 1.
                    for (int i = 0; i < waypointList.Count; i++) waypointList[i].Order = i;

                    OnPropertyChanged(nameof(WaypointList));
                    OnPropertyChanged(nameof(HasNoWaypoints));

                    // Update the route without the removed waypoint
                    UpdateRouteWaypoints();
                }
            }
            catch (Exception ex)
            {
                // Ignore
            }
        }

        /// <summary>
        /// Declared async void, so callers return at its first await and cannot wait for it;
        /// completion shows only through the change events and _isInitialized. It reloads every
        /// stored waypoint and sets each one's distance from the device in nautical miles. It then
        /// rebuilds the route list by looking up each GUID of RouteEdit.Waypoints in that set.
        /// </summary>
        public async void LoadRouteWaypoints()
        {
            if (_isLoadingWaypoints)
                return;

            _isLoadingWaypoints = true;

            try
            {
                // Clear existing collections
                waypointList.Clear();
                allWaypoints.Clear();

                // Load all waypoints first
                var allWaypointsList = await SqlDataStore.GetWaypoints(false);

                if (allWaypointsList != null)
                {
                    // Assigns a new collection to the field without going through the property
                    // setter; the change event is raised further down.
                    allWaypoints = new ObservableCollection<Waypoint>(allWaypointsList);

                    // Process the distance of each waypoint from the device
                    foreach (var aWaypoint in allWaypoints)
                    {
                        try
                        {
                            // If measuring fails, the distance is set to 0 and the waypoint is
                            // kept.
                            double dist = App.LocationSharing.GetDistanceFromDevice(App.CurrentPosition, aWaypoint.Lat, aWaypoint.Lng).NauticalMiles;
                            aWaypoint.Distance = dist;
                        }
                        catch (Exception ex)
                        {
                            aWaypoint.Distance = 0;
                        }
                    }

                    // Now load the route's waypoints
                    if (RouteEdit?.Waypoints != null)
                    {
                        // Counts only the GUIDs that resolve, so Order stays the index in
                        // WaypointList even when some are skipped. For example, GUIDs A, X, B with
                        // X missing give A Order 0 and B Order 1.
                        int i = 0;
                        foreach (string waypointGuid in RouteEdit.Waypoints)
                        {
                            try
                            {
                                // GUIDs with no stored waypoint are skipped, so the next
                                // UpdateRouteWaypoints writes the route back without them.
                                Waypoint aWaypoint = allWaypoints.FirstOrDefault(w => w.GUID == waypointGuid);
                                if (aWaypoint != null)
                                {
                                    aWaypoint.Order = i;

                                    try
                                    {
                                        double dist = App.LocationSharing.GetDistanceFromDevice(App.CurrentPosition, aWaypoint.Lat, aWaypoint.Lng).NauticalMiles;
                                        aWaypoint.Distance = dist;
                                    }
                                    catch
                                    {
                                        aWaypoint.Distance = 0;
                                    }

                                    waypointList.Add(aWaypoint);
                                    i++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Skip any problematic waypoints
                            }
                        }
                    }
                }

                // Notify UI of changes
                OnPropertyChanged(nameof(AllWaypoints));
                OnPropertyChanged(nameof(WaypointList));
                OnPropertyChanged(nameof(HasNoWaypoints));

                // Editing is enabled only after the waypoints loaded successfully.
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                // Handle error gracefully
            }
            finally
            {
                // Clears the guard on success or failure so later loads can run, and raises the
                // colour events again from RouteEdit.ColorLine.
                _isLoadingWaypoints = false;

                // Force update of selected color to ensure it's applied
                if (RouteEdit != null && !string.IsNullOrEmpty(RouteEdit.ColorLine))
                {
                    _selectedColorName = RouteEdit.ColorLine;
                    OnPropertyChanged("SelectedColorName");
                    OnPropertyChanged("SelectedColor");
                }
            }
        }

        // CRUD Functions for Routes
        public async Task Delete()
        {

            try
            {
                // Deletes the route row; errors reach the caller unchanged.
                await SqlDataStore.DeleteRoute(RouteEdit);
            }
            catch (Exception ex)
            {
                throw; // Re-throw to let caller handle it
            }
        }

        /// <summary>
        /// Stores RouteEdit in this order: copy the selected colour, name an unnamed route, write
        /// the waypoint list back, optionally broadcast, then add or update. Returns false when
        /// another save still holds the flag after a 100 ms wait or when any step throws, and true
        /// once the store call completes.
        /// </summary>
        public async Task<bool> SaveRoute(bool exitSave = false)
        {
            try
            {

                if (_saveLock)
                {
                    // Retries only once: a save still running after 100 ms makes this call return
                    // false rather than wait longer.
                    await Task.Delay(100);
                    if (_saveLock)
                    {
                        return false;
                    }
                }
                _saveLock = true;

                // Set color from selected color name
                RouteEdit.ColorLine = _selectedColorName ?? "Black";

                // Ensure required fields are valid
                if (string.IsNullOrEmpty(RouteEdit.Name))
                {
                    RouteEdit.Name = "UnNamed Route";
                }

                // Update waypoints before saving
                UpdateRouteWaypoints();

                // Broadcast only when exiting the edit screens
                if (exitSave && !string.IsNullOrEmpty(App.AppSettings.UserSub) && App.AppSettings.UserSub.Length > 2 && App.AppSettings.UserSub == RouteEdit.OwnerGUID)
                {
                    // Sent only when leaving the editor, and only for a signed-in user (a sub
                    // longer than 2 characters) who owns the route. The timestamp is set before
                    // sending, so the sent copy and the stored copy carry the same
                    // LastUpdatedTicks.
                    RouteEdit.LastUpdatedTicks = DateTime.UtcNow.Ticks;
                    App.LocationSharing.SendWaypointorRoute(null, RouteEdit);
                }

                // Now do database save - for new routes, use AddRoute
                if (RouteEdit.LocalId <= 0)
                {
                    // A LocalId of 0 or less marks a route not yet stored, including one passed in
                    // with isNew.
                    await SqlDataStore.AddRoute(RouteEdit);
                }
                else
                {
                    await SqlDataStore.UpdateRoute(RouteEdit);
                }

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                // Cleared however the method exits, so a thrown store call does not block later
                // saves.
                _saveLock = false;
            }
        }

        /// <summary>
        /// Declared async void and started without awaiting. It needs at least two GUIDs on the
        /// route and LoadOnMap set, and it resolves the GUIDs in route order against the stored
        /// waypoints. It builds one point feature per waypoint followed by one line feature through
        /// them. The JSON goes to a file named after the route in the documents folder and is
        /// handed to the share sheet; exceptions in the body end in an alert.
        /// </summary>
        public async void ExportGeoJson()
        {
            try
            {
                // Validate that the route has waypoints
                if (RouteEdit.Waypoints == null || RouteEdit.Waypoints.Count < 2)
                {
                    await Application.Current.MainPage.DisplayAlert(
                        "Incomplete Route",
                        "At least two attached waypoints are required to export.",
                        "Ok");
                    return;
                }

                await Application.Current.MainPage.DisplayAlert(
                    "Creating GeoJSON",
                    "This export will create a GeoJSON file that can be viewed using tools like geojson.io",
                    "Ok");

                // Get all waypoints from database
                var allRouteWaypoints = await SqlDataStore.GetWaypoints(false);

                // First create a feature collection for all waypoints
                FeatureCollection exportJSON = new FeatureCollection(new List<Feature>());

                if (RouteEdit.LoadOnMap)
                {
                    // Get the waypoint objects in order
                    List<Waypoint> waypointsInOrder = new List<Waypoint>();
                    foreach (string waypointGuid in RouteEdit.Waypoints)
                    {
                        try
                        {
                            // Missing GUIDs are skipped; only an exception from the lookup stops
                            // the export.
                            var waypoint = allRouteWaypoints.FirstOrDefault(w => w.GUID == waypointGuid);
                            if (waypoint != null)
                            {
                                waypointsInOrder.Add(waypoint);
                            }
                        }
                        catch
                        {
                            await Application.Current.MainPage.DisplayAlert(
                                "Waypoint Error",
                                "There was an error collecting the waypoints for export. Its possible they were deleted.",
                                "Ok");
                            return;
                        }
                    }

                    // Verify we have valid waypoints
                    if (waypointsInOrder.Count < 2)
                    {
                        // For example, a route of three GUIDs where two no longer resolve leaves
                        // one waypoint and stops here.
                        await Application.Current.MainPage.DisplayAlert(
                            "Incomplete Route",
                            "At least two valid waypoints are required to export.",
                            "Ok");
                        return;
                    }

                    // Create the line string from waypoints
                    List<Position> linePoints = new List<Position>();

                    foreach (Waypoint aWaypoint in waypointsInOrder)
                    {
                        // Add to line points
                        Position waypointPosition = new Position(aWaypoint.Lat, aWaypoint.Lng);
                        // Positions are added in route order, so the line follows the route's
                        // sequence.
                        linePoints.Add(waypointPosition);

                        // Create point feature for individual waypoint
                        var pointProperties = new Dictionary<string, object>
                        {
                            { "Name", aWaypoint.Name },
                            { "Description", aWaypoint.Description },
                            { "Icon", aWaypoint.IconSource },
                            { "Tags", aWaypoint.Tags }
                        };

                        Feature waypointFeature = new Feature(
                            new GeoJSON.Net.Geometry.Point(new Position(aWaypoint.Lat, aWaypoint.Lng)),
                            pointProperties,
                            aWaypoint.GUID);

                        exportJSON.Features.Add(waypointFeature);
                    }

                    // Create the line feature for the route
                    LineString lineString = new LineString(linePoints);

                    // Create route feature properties
                    var lineProperties = new Dictionary<string, object>
                    {
                        { "Name", RouteEdit.Name },
                        { "Description", RouteEdit.Description },
                        { "Tags", RouteEdit.Tags },
                        { "Color", RouteEdit.ColorLine },
                        { "Type", "BrideZaRoute" }
                    };

                    // Create route feature
                    Feature routeFeature = new Feature(lineString, lineProperties, RouteEdit.GUID);

                    // Add the route feature to the export
                    exportJSON.Features.Add(routeFeature);

                    // Serialize to JSON
                    string json = JsonConvert.SerializeObject(exportJSON, Formatting.Indented);

                    // Save to file
                    string path = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        RouteEdit.Name + ".json");

                    // Overwrites any existing file with the same route name. A name that is not a
                    // valid file name throws and ends in the export error alert.
                    File.WriteAllText(path, json);

                    // Share the file
                    await Share.RequestAsync(new ShareFileRequest
                    {
                        Title = RouteEdit.Name,
                        File = new ShareFile(path, "application/json")
                    });
                }
                else
                {
                    await Application.Current.MainPage.DisplayAlert(
                        "Route Not Visible",
                        "Please make sure 'Display on Map' is enabled for this route before exporting.",
                        "Ok");
                }
            }
            catch (Exception ex)
            {
                await Application.Current.MainPage.DisplayAlert(
                    "Export Error",
                    "An error occurred while exporting the route.",
                    "Ok");
            }
        }

        private List<string> _colorNames;
        /// <summary>
        /// Built on first use and cached. It holds the names of the public static Color fields of
        /// Colors, found by reflection; the fixed list is used only when none are found.
        /// </summary>
        public IList<string> ColorNames
        {
            get
            {
                if (_colorNames == null)
                {
                    _colorNames = typeof(Colors)
                        .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                        .Where(f => f.FieldType == typeof(Microsoft.Maui.Graphics.Color))
                        .Select(f => f.Name)
                        .ToList();

                    // If no colors found, add basic ones as fallback
                    if (_colorNames.Count == 0)
                    {
                        _colorNames = new List<string>
                        {
                            "Red", "Green", "Blue", "Yellow", "Purple", "Cyan",
                            "Magenta", "Brown", "Orange", "Gray", "Pink", "Black"
                        };
                    }
                }
                return _colorNames;
            }
        }

        /// <summary>
        /// Only a changed name raises events and is written straight into RouteEdit.ColorLine, so
        /// the route holds the colour even before SaveRoute runs.
        /// </summary>
        public string SelectedColorName
        {
            get => _selectedColorName;
            set
            {
                if (_selectedColorName != value)
                {
                    _selectedColorName = value;
                    OnPropertyChanged(nameof(SelectedColorName));
                    OnPropertyChanged(nameof(SelectedColor));

                    // Update RouteEdit with the new color
                    if (RouteEdit != null)
                    {
                        RouteEdit.ColorLine = value;
                    }
                }
            }
        }

        /// <summary>
        /// Parsed from the name on every read; a null or blank name gives Black.
        /// </summary>
        public Microsoft.Maui.Graphics.Color SelectedColor
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_selectedColorName))
                {
                    return (Microsoft.Maui.Graphics.Color)colorTypeConverter.ConvertFromInvariantString("Black");
                }
                return (Microsoft.Maui.Graphics.Color)colorTypeConverter.ConvertFromInvariantString(_selectedColorName);
            }
        }
    }
}
