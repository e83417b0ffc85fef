/*
 * Keeps the chart map in step with data and device state: it runs the startup steps in order,
 * rebuilds the stack of chart tile layers, measures the distance to the nearest boundary and turns
 * incoming location messages into pins. The pin handlers run on background tasks and share
 * mapView.Pins, so they lock that collection while they scan it and change it. Each handler
 * matches an existing pin by a substring of its string Tag, updates the first match in place and
 * drops any further matches, so one pin per identifier remains. Layer changes and label updates
 * are posted to the main thread. Nearly every step swallows its own exceptions, so a failure
 * usually just leaves the previous map or pin state in place.
 */
using BrideZa.Models;
using BrideZa.Services;
using BrideZa.ViewModels;
using CoordinateSharp;
using Distance = CoordinateSharp.Distance;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Maui;
using Mapsui.UI.Maui.Extensions;
using Mapsui.UI.Objects;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Syncfusion.Maui.Sliders;
using System.Data;
using System.Reflection;
using Point = Microsoft.Maui.Graphics.Point;
using Pin = Mapsui.UI.Maui.Pin;

namespace BrideZa.Views;

public partial class MapPage : ContentPage
{

    #region Global Variable Delcaration

    /// <summary>
    /// Orders ints by their natural ascending value, returning the sign CompareTo gives: Compare(3,
    /// 5) is negative, Compare(5, 5) is zero and Compare(7, 5) is positive.
    /// </summary>
    public class SpecialComparer : IComparer<int>
    {
        public int Compare(int d1, int d2)
        {
            return d1.CompareTo(d2);
        }
    }

    /// <summary>
    /// The fixed seed of 1 makes this generator yield the same sequence of values on every run of
    /// the app.
    /// </summary>
    private static readonly Random _rnd = new Random(1);

    #endregion

    /// <summary>
    /// Runs the startup steps strictly in order: the AIS and group-boat checks start only after
    /// AsyncStart completes, and centering happens last, after DelayedStart has finished.
    /// </summary>
    private async Task RunStartUpSequence()
    {
        await AsyncStart();
        CheckAisBoats();
        CheckGroupBoatsAge();
        await DelayedStart();
        CenterDuringStartUp();
    }

    /// <summary>
    /// The once-a-minute check of shared boats' pins (CheckGroupBoatsAge).
    /// </summary>
    private Task CheckForAnnotationObjects()
    {
        // RemoveStaleForeignBoats contains no await, so it runs to completion before the
        // already-completed task is returned.
        RemoveStaleForeignBoats();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ages out shared boat pins by the UTC tick count stored in their tags. With
    /// RemoveGroupBoatsAfterMinutes at 30, a pin last updated 7 minutes ago turns yellow, one
    /// updated 12 minutes ago turns red and one updated 31 minutes ago is removed. The removal
    /// limit is tested first, so with a setting of 3 every pin older than 3 minutes is removed and
    /// never recoloured.
    /// </summary>
    private async void RemoveStaleForeignBoats()
    {
        try
        {
            // Pins are only collected during the scan and removed after the lock is released.
            List<Pin> _pinsToRemove = new();

            lock (mapView.Pins)
            {
                // ToList scans a snapshot, so the live collection can change without breaking the
                // enumeration.
                foreach (var pin in mapView.Pins.ToList())
                {
                    // Each pin gets its own try, so one malformed tag (a missing or non-numeric
                    // Updated value) leaves that pin unchanged and the scan goes on.
                    try
                    {
                        // Only pins whose Tag is a string containing "UserShared" are aged; pins
                        // with any other tag are never touched here.
                        if (pin.Tag is string pinData && pinData.Contains("UserShared"))
                        {
                            // The tag is split on '-' and the first segment starting with
                            // "Updated:" is taken, so a tag such as "UserShared-Updated:123"
                            // yields the segment "Updated:123". A tag with no such segment is
                            // skipped.
                            var foreignTimestamp = Array.Find(pinData.Split('-'), c => c.StartsWith("Updated:"));

                            if (foreignTimestamp != null)
                            {
                                foreignTimestamp = foreignTimestamp.Substring("Updated:".Length);

                                // The digits are read as DateTime ticks in UTC and converted to
                                // local time, so both sides of the comparisons below are local
                                // times.
                                DateTime utcUpdated = new DateTime(Int64.Parse(foreignTimestamp), DateTimeKind.Utc);
                                DateTime updated = utcUpdated.ToLocalTime();

                                if (updated.AddMinutes(_vm.settings.RemoveGroupBoatsAfterMinutes) < DateTime.Now)
                                {
                                    _pinsToRemove.Add(pin);
                                }
                                else if (updated.AddMinutes(10) < DateTime.Now)
                                {
                                    UpdatePinIcon(pin, "DrasaRo.Resources.Icons.boaticon-outlined-red.png");
                                }
                                else if (updated.AddMinutes(5) < DateTime.Now)
                                {
                                    UpdatePinIcon(pin, "DrasaRo.Resources.Icons.boaticon-outlined-yellow.png");
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }

            // A removal that throws is ignored, and the remaining pins are still removed.
            foreach (var pin in _pinsToRemove)
            {
                try
                {
                    mapView.Pins.Remove(pin);
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Maps the display rotation to a compass offset in degrees: a rotation of 90 gives 270, 270
    /// gives 90, 180 gives 180, and 0 or any other value gives 0. On phones the navigation bar is
    /// shown in both portrait rotations. In landscape it is hidden only when
    /// HideNavBarsOnPhoneInLandscape is true; otherwise its visibility is left as it was.
    /// </summary>
    void TrackCompass()
    {
        try
        {
            var rotation = DeviceDisplay.MainDisplayInfo.Rotation;

            // The switch compares the rotation's enum name as a string, so an unlisted value such
            // as Unknown falls to the default and leaves the navigation bar alone.
            switch (rotation.ToString())
            {
                case "Rotation0":
                    _compassOffset = 0;
                    if (DeviceInfo.Idiom == DeviceIdiom.Phone)
                        NavigationBarScrollview.IsVisible = true;
                    break;
                case "Rotation90":
                    _compassOffset = 270;
                    if (_vm?.settings?.HideNavBarsOnPhoneInLandscape == true && DeviceInfo.Idiom == DeviceIdiom.Phone)
                        NavigationBarScrollview.IsVisible = false;
                    break;
                case "Rotation270":
                    _compassOffset = 90;
                    if (_vm?.settings?.HideNavBarsOnPhoneInLandscape == true && DeviceInfo.Idiom == DeviceIdiom.Phone)
                        NavigationBarScrollview.IsVisible = false;
                    break;
                case "Rotation180":
                    _compassOffset = 180;
                    if (DeviceInfo.Idiom == DeviceIdiom.Phone)
                        NavigationBarScrollview.IsVisible = true;
                    break;
                default:
                    _compassOffset = 0;
                    break;
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Works in two phases. First it builds a tile layer for each mbTiles map in ascending
    /// Priority, setting Error on maps that fail, and shows a single alert if any failed. It then
    /// posts a rebuild of mapView's layers, for the charts in chartlist at zoom closestZ, to the
    /// main thread. The method returns without waiting for that rebuild to run.
    /// </summary>
    async Task LoadMaps()
    {

        // Failures of any number of maps set this one flag, so the user sees at most one alert per
        // call.
        var displayOverlaysMissingError = false;

        foreach (var map in _vm.mbTileMaps.OrderBy(priority => priority.Priority))
        {

            Mapsui.Tiling.Layers.TileLayer layer = null;
            try
            {

                // A failure to read the stylesheet leaves styles empty and does not stop this map
                // from loading.
                var styles = "";
                try
                {
                    styles = await _vm.datastore.GetMbtilesStyleSheet(map.StylesStorageKey);
                }
                catch (Exception) { }

                // The provider is compared in lower case and a null provider becomes "". Only
                // "mbtiles" builds a layer here; "custom", "xyz" and any other value leave layer
                // null, and the check after the switch then sets Error on that map.
                switch (map.Provider?.ToLower() ?? "")
                {
                    case "mbtiles":

                        try
                        {

                            DataTable results;
                            try
                            {
                                // A SQLite failure while reading metadata sets Error and rethrows
                                // to the mbtiles catch below, which raises the alert flag.
                                results = await map.Connection.GetMetadataAsync();
                            }
                            catch (SQLite.SQLiteException e)
                            {
                                map.Error = true;
                                throw;
                            }

                            // vectorTileMap is true when a metadata row has name "type" and value
                            // "baselayer"; format is the value of the first "format" row, or null
                            // when there is none.
                            var vectorTileMap = results.AsEnumerable().Any(m => m.Field<string>("name") == "type" && m.Field<string>("value") == "baselayer");
                            string format = results.AsEnumerable().Where(m => m.Field<string>("name") == "format").Select(n => n.Field<string>("value")).FirstOrDefault();

                            // Only a map that is not marked baselayer and has format "pbf" takes
                            // the vector path. Every other case, including a baselayer map in pbf,
                            // is built as a raster tile layer straight from the connection.
                            if (!vectorTileMap && format == "pbf")
                            {
                                var styleNameJson = results.AsEnumerable().Where(m => m.Field<string>("name") == "style").Select(n => n.Field<string>("value")).FirstOrDefault();
                                try
                                {
                                    // The style JSON taken from the metadata is written to the
                                    // file at StylesStorageKey so the vector layer can be built
                                    // from that path. The finally block deletes the file again
                                    // whether the build succeeds or not.
                                    File.WriteAllText(map.StylesStorageKey, styleNameJson);
#pragma warning disable CA1416 // Validate platform compatibility
                                    // The new layer is assigned both to the local layer and to
                                    // map.TileLayer, and the later rebuild reads it from the map
                                    // entry.
                                    layer = map.TileLayer = _vm.mapView.CreateVectorTileMbTilesLayer(map.StylesStorageKey);
#pragma warning restore CA1416 // Validate platform compatibility
                                }
                                catch (Exception)
                                {
                                }
                                finally
                                {
                                    try
                                    {
                                        File.Delete(map.StylesStorageKey);
                                    }
                                    catch (Exception) { }
                                }
                            }
                            else
                            {
                                try
                                {
                                    layer = map.TileLayer = _vm.mapView.CreateMbTilesTileLayer(map.Connection);
                                }
                                catch
                                {
                                }
                            }

                            // A null layer means both builders failed or threw, so the map is
                            // marked as errored and the thrown exception sets the alert flag.
                            if (layer == null)
                            {
                                map.Error = true;
                                throw new Exception();
                            }

                            // The layer takes the map's FriendlyName as its name.
                            layer.Name = map.FriendlyName;
                        }
                        catch (Exception e)
                        {
                            displayOverlaysMissingError = true;
                        }


                        break;
                    case "custom":
                        break;
                    case "xyz":
                    default:
                        break;
                }

                // A successfully built tile layer inherits the map's IsMapInfoLayer setting; when
                // no layer was built, the map is marked as errored.
                if (layer is Mapsui.Tiling.Layers.TileLayer mbtileLayer)
                {
                    mbtileLayer.IsMapInfoLayer = map.IsMapInfoLayer;
                }
                else
                {
                    map.Error = true;
                }
            }
            catch (Exception e)
            {
                displayOverlaysMissingError = true;
            }
        }

        // The alert is awaited before the layer rebuild is posted to the main thread.
        if (displayOverlaysMissingError)
        {
            await DisplayAlert("Overlay Missing", "Uh Oh, Looks like we are missing some chart overlays. Please redownload them!", "Ok");
        }

        // The layer collection is changed only on the main thread. The outer catch swallows any
        // failure, which leaves MapLayersLoaded false.
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // MapLayersLoaded stays false while the tile layers are cleared and rebuilt, and
                // is set back to true only when the whole rebuild completes.
                mapView.MapLayersLoaded = false;
                mapView.ClearTileLayers();

                // layerIndex is the next position for layers added on top of one another with
                // AddLayer. fogIndex counts the charts inserted at position 0; the fog layers use
                // it to place themselves after those charts.
                var layerIndex = 0;
                var fogIndex = 0;

                foreach (var map in _vm.chartlist)
                {
                    try
                    {
                        // A chart is added only when it has a map at closestZ, its name is in
                        // CheckedCharts and GetFile returns a non-empty path for that zoom.
                        if (map.Maps.ContainsKey(_vm.closestZ) && _vm.settings.CheckedCharts.Contains(map.Name) && !String.IsNullOrEmpty(map.GetFile(_vm.closestZ)))
                        {
                            // In fog mode the fog-day charts are added at increasing positions.
                            // Every other chart is inserted at position 0, so later charts end up
                            // below earlier ones: with charts A then B, B ends at 0 and A at 1.
                            if (_vm.settings.FoggyDayCharts.Contains(map.Name) && _vm.settings.FoggyWeatherMode)
                            {
                                mapView.AddLayer(map.Maps[_vm.closestZ].TileLayer, layerIndex++);
                            }
                            else
                            {
                                mapView.Layers.Insert(0, map.Maps[_vm.closestZ].TileLayer);
                                fogIndex++;
                            }
                        }
                    }
                    catch (Exception) { }
                    try
                    {
                        // A chart designated Inspected also gets a highlight layer at 0.7 opacity.
                        // Its two callbacks call SetMap on closestZ, plus 255 when backup servers
                        // are enabled: the first marks the file Downloaded and the second passes a
                        // null designation.
                        if (_vm.settings.FileDesignations.TryGetValue(map.Name, out var value) && value == (int)FileDesignation.Inspected)
                        {
                            var customMapLayer = CustomMapLayers.CreateHighlightLayerFowarding(() =>
                            {
                                map.SetMap(_vm.closestZ +
                                    (_vm.settings.EnableBackupServers ? 255 : 0),
                                    (int)FileDesignation.Downloaded,
                                    false);
                            }, () =>
                            {
                                map.SetMap(_vm.closestZ +
                                    (_vm.settings.EnableBackupServers ? 255 : 0), null, false);
                            });
                            var tileLayer = new CustomTileLayer(customMapLayer);
                            tileLayer.Opacity = 0.7f;
                            mapView.AddLayer(tileLayer, layerIndex++);
                        }

                        // This runs for every chart in chartlist, including charts that were not
                        // added as layers above.
                        if (map.Maps[_vm.closestZ] != null)
                        {
                            ShowHideHighLightLayer(map.Maps[_vm.closestZ].TileLayer);
                            ShowHideCrossMarkLayer(map.Maps[_vm.closestZ].TileLayer);

                            // The handler is removed before it is added, so calling LoadMaps again
                            // does not subscribe the same overscale handler twice.
                            mapView.ScaleChangedEvent -= map.Maps[_vm.closestZ].Map_BruTilesOverscaleLayer;
                            mapView.ScaleChangedEvent += map.Maps[_vm.closestZ].Map_BruTilesOverscaleLayer;
                        }
                    }
                    catch (Exception) { }
                }

                // Fog mode adds a fog layer for each fog-day chart and then a single general fog
                // layer on top of them.
                if (_vm.settings.FoggyWeatherMode)
                {
                    foreach (var map in _vm.chartlist)
                    {
                        try
                        {
                            if (_vm.settings.FoggyDayCharts.Contains(map.Name))
                            {
                                // This block runs only in fog mode, so the position is always
                                // layerIndex + fogIndex + 1: with layerIndex 2 and fogIndex 3 each
                                // per-chart fog layer goes to position 6.
                                mapView.AddLayer(FoggyWaterLayers.CreateTileLayer(true, map.Maps[_vm.closestZ].TileLayer, _vm.settings.FogWeatherColor), (!_vm.settings.FoggyWeatherMode) ? layerIndex : layerIndex + fogIndex + 1);
                            }
                        }
                        catch (Exception) { }
                    }
                    // The general fog layer is placed one position further: with layerIndex 2 and
                    // fogIndex 3 it goes to position 7.
                    mapView.AddLayer(FoggyWaterLayers.CreateTileLayer(false, null, _vm.settings.FogWeatherColor), layerIndex + fogIndex + 2);
                    // FogOpacity is taken from the alpha channel of the configured fog colour.
                    mapView.FogOpacity = _vm.settings.FogWeatherColor.Alpha;
                }
                mapView.MapLayersLoaded = true;

            }
            catch (Exception) { }
        }); ;
    }




    // No highlight or cross-mark layer is kept for a chart, so there is nothing to show or hide.
    private void ShowHideHighLightLayer(Mapsui.Tiling.Layers.TileLayer layer)
    {
    }

    private void ShowHideCrossMarkLayer(Mapsui.Tiling.Layers.TileLayer layer)
    {
    }

    /// <summary>
    /// The alert's task is not awaited, so this method returns as soon as the alert is requested.
    /// </summary>
    private void ClosestBoundaryComputationCanceledExternalEvent()
    {
        DisplayAlert("Error", "Failed to get distance to boundary line. Please restart the App to re-enable line monitor.", "Ok");
    }

    /// <summary>
    /// Finds the nearest boundary polyline to the position: its distance, name, display text and
    /// the boundary itself. 100000000000 km is a sentinel meaning "no boundary measured", and it
    /// is compared by exact equality further down.
    /// </summary>
    Tuple<Distance, string, string, Boundaries> ComputeClosestBoundary(Microsoft.Maui.Devices.Sensors.Location position)
    {
        var closestDistance = new Distance(100000000000);
        Boundaries closestBoundary = null;

        // The position is narrowed to floats, with latitude as X and longitude as Y.
        Microsoft.Maui.Graphics.PointF current;


        try
        {
            // A null position throws here, and the method returns null. The caller then finds no
            // result to display.
            current = new(
                (float)position.Latitude,
                (float)position.Longitude);
        }
        catch (Exception)
        {
            return null;
        }

        // Only boundaries with LoadOnMap set are measured. Each is rebuilt as a GeoFence from its
        // parsed points on every call.
        foreach (var boundary in _bounds)
        {
            try
            {
                if (boundary.LoadOnMap)
                {
                    List<GeoFence.Point> points = new();
                    // EagerLoad(false) turns off CoordinateSharp's eager calculation of extra
                    // properties, so parsing yields only the coordinate values.
                    EagerLoad setting = new EagerLoad(false);

                    foreach (var point in boundary.Points)
                    {

                        // Each ';' in a point's Lat and Lng is replaced by a space before the two
                        // strings are joined and parsed, so "48;30;0N" becomes "48 30 0N". Points
                        // that fail to parse are dropped from the fence.
                        if (Coordinate.TryParse(point.Lat.Replace(";", " ") + point.Lng.Replace(";", " "), setting, out Coordinate parsedResult))
                        {
                            points.Add(new GeoFence.Point(parsedResult.Latitude.ToDouble(), parsedResult.Longitude.ToDouble()));
                        }
                    }

                    var fence = new GeoFence(points);

                    // The float position is turned back into a "lat lon" string and parsed the
                    // same way. If that parse fails, this boundary is not compared.
                    if (Coordinate.TryParse(current.X.ToString() + " " + current.Y.ToString(), setting, out Coordinate parsedCurrent))
                    {
                        var d = fence.DistanceFromNearestPolyLine(parsedCurrent);

                        // Only a strictly shorter distance replaces the current best, so on a tie
                        // the earlier boundary in _bounds is kept.
                        if (closestDistance.NauticalMiles > d.NauticalMiles)
                        {
                            closestDistance = d;
                            closestBoundary = boundary;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A boundary that throws is switched off, saved with LoadOnMap false and reported,
                // all on the main thread. The loop then goes on with the other boundaries.
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
                {
                    boundary.LoadOnMap = false;
                    await _vm.datastore.UpdateBoundary(boundary);

                    await DisplayAlert("Boundary Error", "Could not load " + boundary.Name, "Ok");
                });

            }
        }

        string displayDistance = "";
        string boundaryName = "";

        // Labels are produced only when a real distance replaced the sentinel.
        if (closestDistance.Kilometers != 100000000000)
        {
            // Distances below BoundaryDistanceMilestoFt nautical miles are shown in whole feet,
            // and the rest in nautical miles to two decimals. With a threshold of 0.5, 0.25 nm
            // shows as "1519" over "ft" and 1.234 nm shows as "1.23" over "nm". The newline puts
            // the unit on a second line.
            if (closestDistance.NauticalMiles < _vm.settings.BoundaryDistanceMilestoFt)
            {
                displayDistance = Math.Round(closestDistance.Feet, 0).ToString() + "\nft";
            }
            else
            {
                displayDistance = Math.Round(closestDistance.NauticalMiles, 2).ToString() + "\nnm";
            }

            boundaryName = closestBoundary?.Name ?? "";
        }

        // When nothing was measured, the result holds the sentinel distance, two empty strings and
        // a null boundary.
        return Tuple.Create(closestDistance, boundaryName, displayDistance, closestBoundary);
    }

    /// <summary>
    /// Finds the nearest boundary polyline off the UI thread and reports its distance.
    /// </summary>
    async Task ComputeClosestBoundaryDistance(Microsoft.Maui.Devices.Sensors.Location position)
    {
        // The parsing and distance work runs on a thread-pool thread. The tuple is repackaged into
        // named members for the UI step.
        var computationResult = await Task.Run(() =>
        {
            var closest = ComputeClosestBoundary(position);
            return closest == null ? null : new
            {
                Distance = closest.Item1,
                DisplayDistance = closest.Item3,
                BoundaryName = closest.Item2,
                ClosestBoundary = closest.Item4
            };
        });


        // The labels and boundary colour are changed on the main thread. When the computation
        // returned null, the first member access throws and the catch leaves the display
        // unchanged.
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
        {

            try
            {
                // An empty display distance means no boundary was measured, so the labels keep
                // their previous text.
                if (!String.IsNullOrEmpty(computationResult.DisplayDistance))
                {
                    boundary_distance.Text = computationResult.DisplayDistance;
                    nearestBoundaryDisplay.Text = computationResult.BoundaryName;
                }

                if (computationResult.ClosestBoundary != null)
                {
                    // The nearest boundary is stored in _closestBoundary and recoloured only when
                    // one was found; a previous value is never cleared here.
                    _closestBoundary = computationResult.ClosestBoundary;

                    SetColorofClosestBoundary(computationResult.ClosestBoundary);
                }

                // The alarm check receives the distance in nautical miles, and only when LineAlarm
                // is on and a real distance was measured.
                if (_vm.settings.LineAlarm && computationResult.Distance.Kilometers != 100000000000)
                {
                    CheckAlarm(computationResult.Distance.NauticalMiles);
                }
            }
            catch (Exception) { }
        });


    }

    /// <summary>
    /// Dispatches on the message's LocationType. Each known type starts a background task that
    /// updates or creates that sender's pin, and the handler returns without waiting for it.
    /// Unknown types, and any exception thrown before a task starts, are ignored.
    /// </summary>
    async Task LocationMessageReceivedEventHandler(BrideZa.Services.LocationMsgReceivedEventHandler e)
    {

        try
        {
            switch (e.LocationResponse.LocationType)
            {
                case "AIS_Update":
                    // AIS updates are processed when DisplayNMEA is on and either
                    // StopAISUpdatesInBackgroundWhenMinimized is off, or the app is in the
                    // foreground on Android.
                    if (_vm.settings.DisplayNMEA &&
                            (!_vm.settings.StopAISUpdatesInBackgroundWhenMinimized ||
                            (_vm.settings.StopAISUpdatesInBackgroundWhenMinimized && !_vm.IsInBackground && Microsoft.Maui.Devices.DeviceInfo.Platform == DevicePlatform.Android)))
                    {
                        var uniqueIdentifier = e.LocationResponse.MMSI;

                        try
                        {

                            // A target already in AISTargets, matched by MMSI, is replaced by the
                            // newest response.
                            int index = _vm.settings.AISTargets.FindIndex(a => a.MMSI == e.LocationResponse.MMSI);
                            if (index != -1)
                            {
                                _vm.settings.AISTargets[index] = e.LocationResponse;
                            }
                        }
                        catch (Exception) { }

                        // The pin work runs on a background task. An exception outside its inner
                        // try blocks ends the task without any pin change.
                        _ = Task.Run(async () =>
                        {
                            var iconName = "DrasaRo.Resources.Icons.ais-boat-outline.png";
                            var assembly = typeof(MediaFileManager).GetTypeInfo().Assembly;

                            // Lat and Lon are parsed with the current culture. A value that does
                            // not parse throws here and ends the task before any pin changes.
                            var position2 = new Position(double.Parse(e.LocationResponse.Lat), double.Parse(e.LocationResponse.Lon));
                            var address = "Type: " + e.LocationResponse.Class + "\nStatus: " + e.LocationResponse.NavStatus + "\nSpeed: " + e.LocationResponse.Speed + "\nCourse: " + e.LocationResponse.COG + "\nHeading: " + e.LocationResponse.LocationMessageInfo.Hdg;
                            address += "\nTimestamp: " + e.LocationResponse.Timestamp;

                            // In this branch LocationType is "AIS_Update", so the tag is "MMSI:"
                            // followed by the MMSI.
                            var tag = (e.LocationResponse.LocationType == "UserLocation") ? e.LocationResponse.Pin.Tag : "MMSI:" + uniqueIdentifier;

                            // maxvisible is 15 in Zoom mode and 16 otherwise. Filtered mode lowers
                            // it to 15 when both distance settings are on. The value is later
                            // converted to a Mapsui resolution that limits when the pin is drawn.
                            int maxvisible = (_vm.settings.BoatDisplayType == AISDisplayTypes.Zoom) ? 15 : 16;
                            bool displayCallout = false;
                            bool redIcon = false;
                            bool yellowIcon = false;

                            if (_vm.settings.BoatDisplayType == AISDisplayTypes.Filtered)
                            {
                                if (_vm.settings.MaxDistanceFilter && _vm.settings.TargetDistanceFromYou)
                                {
                                    maxvisible = 15;
                                }
                            }


                            // The highlighting and the icon recolouring apply only to MMSIs that
                            // are already in AISTargets.
                            if (e.LocationResponse.LocationType == "AIS_Update" && _vm.settings.AISTargets.Any(a => a.MMSI == e.LocationResponse.MMSI))
                            {
                                if (_vm.settings.HighlightPinOnAisUpdate)
                                {
                                    _ = Task.Run(async () =>
                                    {
                                        try
                                        {
                                            var threadUniqueIdentifier = uniqueIdentifier;
                                            var index = -1;

                                            // AISList is locked so that the lookup and the add
                                            // happen as one step. An MMSI that is not yet in the
                                            // list is added with a command that can make it the
                                            // user's own boat.
                                            lock (_vm.AISList)
                                            {
                                                index = _vm.AISList.FindIndex(a => a.MMSI == threadUniqueIdentifier);

                                                if (index == -1)
                                                {
                                                    _vm.AISList.Add(new ObservableAISTarget(e.LocationResponse, new Command(async () =>
                                                    {
                                                        // For any MMSI other than "123456789" the command
                                                        // proceeds at once. For that value it first asks the
                                                        // user to confirm that the target is their own boat.
                                                        if (uniqueIdentifier != "123456789" || (uniqueIdentifier == "123456789" && await DisplayAlert("Is This You?", "It appears an AIS message was recieved with the MMSI: " + uniqueIdentifier + ", Is This You? \nNote, if you've experienced this before, you've likely entered your boat's MMSI as: 123456789", "Yes", "No")))
                                                        {
                                                            //Clear Display Filtered List and add this new target
                                                            var isRemoved = _vm.settings.AISTargets.RemoveAll(a => a.MMSI == threadUniqueIdentifier);
                                                            // The target replaces every earlier entry with the
                                                            // same MMSI, and its class and MMSI become the
                                                            // user's designation. Highlighting is then switched
                                                            // off, type, status and heading display are switched
                                                            // on, and the settings are marked as changed.
                                                            _vm.settings.AISTargets.Add(e.LocationResponse);

                                                            _vm.HasChanged = true;
                                                            _vm.ClassUpdateRequiresRestart = true;
                                                            _vm.settings.UserDesignatedAISClass = e.LocationResponse.Class;
                                                            _vm.settings.UserDesignatedAISMMSI = uniqueIdentifier;
                                                            _vm.settings.HighlightPinOnAisUpdate = false;
                                                            _vm.settings.DisplayTargetType = true;
                                                            _vm.settings.DisplayStatus = true;
                                                            _vm.settings.DisplayHeading = true;
                                                            // Restarts the async setup, so the new class and MMSI
                                                            // designation take effect.
                                                            _ = AsyncStart();
                                                        }
                                                    })));
                                                }
                                            }

                                            // For an MMSI that is already listed, the entry is
                                            // refreshed while keeping its RemoveTarget command,
                                            // and the icon switches to the user boat.
                                            // displayCallout records whether the callout timer is
                                            // still enabled after it has been stopped.
                                            if (index > -1)
                                            {
                                                _vm.AISList[index] = new ObservableAISTarget(e.LocationResponse, _vm.AISList[index].RemoveTarget);
                                                iconName = "DrasaRo.Resources.Icons.user_boat.png";

                                                 _vm.AISList[index].CalloutTimer.Stop();
                                                    displayCallout = _vm.AISList[index].CalloutIsDisplayed = _vm.AISList[index].CalloutTimer.Enabled;
                                            }
                                        }
                                        catch (Exception) { }
                                    });
                                }

                                // Only targets with this MMSI can match, and the first one that
                                // does ends the loop. Red means the target was updated after the
                                // previous response while its message info is older than it;
                                // yellow means the message info is newer. When there is no
                                // previous response, both comparisons are false.
                                foreach (var ais in _vm.settings.AISTargets)
                                {
                                    //Check if our position was updated
                                    if (ais.Updated > e.OldLocationResponse?.Updated && (ais.LocationMessageInfo?.Updated ?? DateTime.MinValue) < e.OldLocationResponse?.Updated && ais.MMSI == e.LocationResponse.MMSI)
                                    {
                                        try
                                        {
                                            using Stream stream = assembly.GetManifestResourceStream("DrasaRo.Resources.Icons.boaticon-outlined-red.png");
                                            byte[] image = stream.ToBytes();
                                            // The red icon goes to the pin keyed by the previous
                                            // response's MMSI. The task returned by UpdatePin is
                                            // not awaited.
                                            _ = mapView.UpdatePin(e.OldLocationResponse.MMSI, new
                                            {
                                                icon = image,
                                            });
                                        }
                                        catch (Exception) { }

                                        // The flag also recolours a pin that is created further
                                        // down in this same task.
                                        redIcon = true;
                                        break;
                                    }

                                    if ((ais.LocationMessageInfo?.Updated ?? DateTime.MinValue) > e.OldLocationResponse?.Updated && ais.MMSI == e.LocationResponse.MMSI)
                                    {
                                        try
                                        {
                                            using Stream stream = assembly.GetManifestResourceStream("DrasaRo.Resources.Icons.boaticon-outlined-yellow.png");
                                            byte[] image = stream.ToBytes();
                                            _ = mapView.UpdatePin(e.LocationResponse.MMSI, new
                                            {
                                                icon = image,
                                            });
                                        }
                                        catch (Exception) { }

                                        yellowIcon = true;
                                        break;
                                    }
                                }
                            }





                            try
                            {
                                //Track used pins
                                var pinsfound = new List<Pin>();
                                // The first pin whose tag matches is updated in place. Any later
                                // matches are collected and removed, so only one pin per
                                // identifier remains.
                                var nopinFound = true;

                                lock (mapView.Pins)
                                {
                                    // The live collection is enumerated under the lock, and
                                    // removals wait until the loop has finished.
                                    foreach (var p in mapView.Pins)
                                    {
                                        try
                                        {
                                            var pin_to_add_to = false;

                                            if (e.LocationResponse.LocationType == "AIS_Update")
                                            {
                                                var pin_tag = p.Tag as string;
                                                // Pins are matched by a substring test on "MMSI:"
                                                // plus the identifier, and a pin without a string
                                                // Tag never matches.
                                                pin_to_add_to = pin_tag?.Contains("MMSI:" + uniqueIdentifier) ?? false;
                                            }
                                            else if (e.LocationResponse.LocationType == "UserLocation")
                                            {
                                                var pin_tag = p.Tag as string;
                                                pin_to_add_to = pin_tag?.Contains(uniqueIdentifier) ?? false;
                                            }


                                            if (pin_to_add_to)
                                            {
                                                if (nopinFound)
                                                {
                                                    using Stream stream = assembly.GetManifestResourceStream(iconName);
                                                    byte[] image = stream.ToBytes();

                                                    p.Position = position2;
                                                    p.Rotation = float.Parse(e.LocationResponse.LocationMessageInfo.Hdg);
                                                    p.Label = e.LocationResponse.Vessel;
                                                    p.Address = address;
                                                    p.Tag = tag;
                                                    p.Icon = image;

                                                    nopinFound = false;
                                                }
                                                else
                                                {
                                                    pinsfound.Add(p);
                                                }
                                            }
                                        }
                                        catch (Exception) { }
                                    }

                                    // Duplicate pins are removed while the lock is still held.
                                    foreach (var p in pinsfound)
                                    {
                                        mapView.Pins.Remove(p);
                                    }


                                    // When no pin matched, a new one is created at half
                                    // transparency. It rotates with the map and is anchored at (0,
                                    // 0).
                                    if (nopinFound)
                                    {
                                        try
                                        {
                                            using Stream stream = assembly.GetManifestResourceStream(iconName);
                                            byte[] image = stream.ToBytes();

                                            Pin pin = new Pin(mapView)
                                            {
                                                Label = e.LocationResponse.Vessel,
                                                Position = position2,
                                                Address = address,
                                                Type = PinType.Icon,
                                                Transparency = 0.5f,
                                                MaxVisible = ((double)maxvisible).ToMapsuiResolution(),
                                                RotateWithMap = true,
                                                Rotation = float.Parse(e.LocationResponse.LocationMessageInfo.Hdg),
                                                Tag = tag,
                                                Icon = image,
                                                Anchor = new Point(0, 0)
                                            };

                                            // The callout uses the configured font size for both
                                            // title and subtitle, stays upright when the map
                                            // turns, and has no shadow or stroke. Clicking it
                                            // hides it and marks the click as handled.
                                            pin.Callout.TitleFontSize = _vm.settings.PinFontSize;
                                            pin.Callout.RotateWithMap = false;
                                            pin.Callout.IsClosableByClick = true;
                                            pin.Callout.Type = Mapsui.Styles.CalloutType.Detail;
                                            pin.Callout.SubtitleFontSize = pin.Callout.TitleFontSize;
                                            pin.Callout.SubtitleFontColor = Microsoft.Maui.Graphics.Colors.Black;
                                            pin.Callout.SubtitleTextAlignment = TextAlignment.Center;
                                            pin.Callout.ShadowWidth = 0;
                                            pin.Callout.StrokeWidth = 0;
                                            pin.Callout.CalloutClicked += (s, b) => { b.Handled = true; pin.HideCallout(); }; ;

                                            // A target whose callout was shown keeps it open on
                                            // the new pin.
                                            if (displayCallout)
                                            {
                                                pin.ShowCallout();
                                            }

                                            mapView.Pins.Add(pin);

                                            // The recolouring is applied after the pin has been
                                            // added to the map.
                                            if (redIcon)
                                            {
                                                UpdatePinIcon(pin, "DrasaRo.Resources.Icons.boaticon-outlined-red.png");
                                            }
                                            else if (yellowIcon)
                                            {
                                                UpdatePinIcon(pin, "DrasaRo.Resources.Icons.boaticon-outlined-yellow.png");
                                            }
                                        }
                                        catch (Exception) { }
                                    }
                                }


                            }
                            catch (Exception) { }
                        });
                    }
                    break;
                // Group members are keyed by GuID. The pin uses a boat icon, or a pegman icon when
                // IsStreetView holds for the configured StreetViewLevel.
                case "GroupUpdate":
                    if (_vm.settings.DisplayGroupMembers)
                    {
                        var uniqueIdentifier = e.LocationResponse.LocationMessageInfo.GuID;
                        _ = Task.Run(async () =>
                        {
                            var iconName = "DrasaRo.Resources.Icons.user_boat.png";

                            if (e.LocationResponse.Pin.IsStreetView(_vm.settings.StreetViewLevel))
                            {
                                iconName = "DrasaRo.Resources.Icons.pegman-looking-right.png";
                            }

                            var assembly = typeof(MediaFileManager).GetTypeInfo().Assembly;

                            // Position takes latitude first, so Y is used as latitude and X as
                            // longitude.
                            var position2 = new Position(e.LocationResponse.LocationMessageInfo.Y, e.LocationResponse.LocationMessageInfo.X);
                            var address = e.LocationResponse.Pin.Title + "\nUpdated: " + e.LocationResponse.Pin.DateTimeUpdated.ToLocalTime().ToString() + $"\nLocation Services: {e.LocationResponse.LocationMessageInfo.Online}" + "\nYou are currently on a group share. Please drop the pin to end the share. ";
                            // New pins get the tag "GroupMember" plus the GuID, and matching below
                            // looks for the GuID anywhere in a pin's tag.
                            var tag = "GroupMember" + uniqueIdentifier;

                            // When the pin reports man overboard, an alert appears after 500 ms.
                            // Once the alert is dismissed, PanicEndTime is set to 45 minutes from
                            // then.
                            if (e.LocationResponse.Pin.IsInMOB())
                            {
                                _ = Task.Run(async () =>
                                {
                                    await Task.Delay(500);

                                    await DisplayAlert("MOB!!!", "Man Overboard Detected. Help is on the way.\n\n" + " Updated: " + e.LocationResponse.Pin.DateTimeUpdated.ToLocalTime().ToString(), "Ok");
                                    ((BrideZa.ViewModels.MapViewModel)BindingContext).settings.PanicEndTime = DateTime.Now.AddMinutes(45);
                                });
                            }



                            try
                            {
                                //Track used pins
                                var pinsfound = new List<Pin>();
                                var nopinFound = true;

                                lock (mapView.Pins)
                                {
                                    foreach (var p in mapView.Pins)
                                    {
                                        try
                                        {
                                            string? pin_tag = p.Tag as string;
                                            var pin_to_add_to = pin_tag?.Contains(uniqueIdentifier) ?? false;

                                            if (pin_to_add_to)
                                            {
                                                if (nopinFound)
                                                {
                                                    using Stream stream = assembly.GetManifestResourceStream(iconName);
                                                    byte[] image = stream.ToBytes();

                                                    p.Position = position2;
                                                    // A missing bearing leaves the pin pointing at 0
                                                    // degrees. The existing pin keeps its old Tag.
                                                    p.Rotation = e.LocationResponse.Pin.Bearing ?? 0;
                                                    p.Label = e.LocationResponse.Pin.Title;
                                                    p.Address = address;
                                                    p.Icon = image;

                                                    nopinFound = false;
                                                }
                                                else
                                                {
                                                    pinsfound.Add(p);
                                                }
                                            }
                                        }
                                        catch (Exception) { }
                                    }
                                }

                                // Here duplicates are removed after the lock has been released.
                                foreach (var p in pinsfound)
                                {
                                    mapView.Pins.Remove(p);
                                }


                                if (nopinFound)
                                {
                                    try
                                    {
                                        // The new pin is created and added under the lock. It is
                                        // fully opaque and drawn only up to the resolution for 17.
                                        lock (mapView.Pins)
                                        {
                                            using Stream stream = assembly.GetManifestResourceStream(iconName);
                                            byte[] image = stream.ToBytes();

                                            Pin pin = new Pin(mapView)
                                            {
                                                Label = e.LocationResponse.LocationMessageInfo.None,
                                                Position = position2,
                                                Address = address,
                                                Transparency = 0f,
                                                Type = PinType.Icon,
                                                MaxVisible = 17d.ToMapsuiResolution(),
                                                RotateWithMap = true,
                                                Rotation = e.LocationResponse.Pin.Bearing ?? 0,
                                                Tag = tag,
                                                Icon = image,
                                                Anchor = new Point(0, 0)
                                            };


                                            pin.Callout.TitleFontSize = _vm.settings.PinFontSize;
                                            pin.Callout.SubtitleFontSize = pin.Callout.TitleFontSize;
                                            pin.Callout.RotateWithMap = false;
                                            pin.Callout.IsClosableByClick = true;
                                            // Group pins use a single-text callout with
                                            // start-aligned text.
                                            pin.Callout.Type = Mapsui.Styles.CalloutType.Single;
                                            pin.Callout.SubtitleFontColor = Microsoft.Maui.Graphics.Colors.Black;
                                            pin.Callout.SubtitleTextAlignment = TextAlignment.Start;
                                            pin.Callout.ShadowWidth = 0;
                                            pin.Callout.StrokeWidth = 0;
                                            pin.Callout.CalloutClicked += (s, b) => { b.Handled = true; pin.HideCallout(); }; ;

                                            mapView.Pins.Add(pin);
                                        }
                                    }
                                    catch (Exception) { }
                                }
                            }
                            catch (Exception) { }


                        });
                    }
                    break;
                // User locations are keyed by the LocationMessageInfo None value and drawn with a
                // person icon. The callout shows the Hdg text followed by " ft".
                case "UserLocation":
                    if (_vm.settings.DisplayGroupMembers)
                    {
                        var uniqueIdentifier = e.LocationResponse.LocationMessageInfo.None;
                        _ = Task.Run(async () =>
                        {
                            var iconName = "DrasaRo.Resources.Icons.person-wave-filled.png";
                            var assembly = typeof(MediaFileManager).GetTypeInfo().Assembly;

                            var position2 = new Position(double.Parse(e.LocationResponse.Lat), double.Parse(e.LocationResponse.Lon));
                            var address = e.LocationResponse.LocationMessageInfo.Hdg + " ft";
                            address += "\nTimestamp: " + e.LocationResponse.Timestamp;

                            // The new or updated pin takes the Tag carried by the response's own
                            // Pin.
                            var tag = e.LocationResponse.Pin.Tag;
                            int maxvisible = 17;

                            try
                            {
                                //Track used pins
                                var pinsfound = new List<Pin>();
                                var nopinFound = true;

                                lock (mapView.Pins)
                                {
                                    foreach (var p in mapView.Pins)
                                    {
                                        try
                                        {
                                            var pin_to_add_to = false;

                                            // In this branch LocationType is "UserLocation", so
                                            // pins are matched by the identifier appearing
                                            // anywhere in their tag.
                                            if (e.LocationResponse.LocationType == "AIS_Update")
                                            {
                                                string? pin_tag = p.Tag as string;
                                                pin_to_add_to = pin_tag?.Contains("MMSI:" + uniqueIdentifier) ?? false;
                                            }
                                            else if (e.LocationResponse.LocationType == "UserLocation")
                                            {
                                                string? pin_tag = p.Tag as string;
                                                pin_to_add_to = pin_tag?.Contains(uniqueIdentifier) ?? false;
                                            }

                                            if (pin_to_add_to)
                                            {
                                                if (nopinFound)
                                                {
                                                    using Stream stream = assembly.GetManifestResourceStream(iconName);
                                                    byte[] image = stream.ToBytes();

                                                    p.Position = position2;
                                                    // Hdg is parsed as a float for the rotation. A value
                                                    // that does not parse throws to the per-pin catch,
                                                    // which stops the rest of this pin's update.
                                                    p.Rotation = float.Parse(e.LocationResponse.LocationMessageInfo.Hdg);
                                                    p.Label = e.LocationResponse.Vessel;
                                                    p.Address = address;
                                                    p.Tag = tag;
                                                    p.Icon = image;

                                                    nopinFound = false;
                                                }
                                                else
                                                {
                                                    pinsfound.Add(p);
                                                }
                                            }
                                        }
                                        catch (Exception) { }
                                    }
                                }

                                foreach (var p in pinsfound)
                                {
                                    mapView.Pins.Remove(p);
                                }


                                // With no match, a half-transparent person pin is created and
                                // drawn only up to the resolution for 17.
                                if (nopinFound)
                                {
                                    try
                                    {
                                        using Stream stream = assembly.GetManifestResourceStream(iconName);
                                        byte[] image = stream.ToBytes();

                                        Pin pin = new Pin(mapView)
                                        {
                                            Label = e.LocationResponse.Vessel,
                                            Position = position2,
                                            Address = address,
                                            Type = PinType.Icon,
                                            Transparency = 0.5f,
                                            MaxVisible = ((double)maxvisible).ToMapsuiResolution(),
                                            RotateWithMap = true,
                                            Rotation = float.Parse(e.LocationResponse.LocationMessageInfo.Hdg),
                                            Tag = tag,
                                            Icon = image,
                                            Anchor = new Point(0, 0)
                                        };

                                        pin.Callout.TitleFontSize = _vm.settings.PinFontSize;
                                        pin.Callout.RotateWithMap = false;
                                        pin.Callout.IsClosableByClick = true;
                                        pin.Callout.Type = Mapsui.Styles.CalloutType.Single;
                                        pin.Callout.SubtitleFontSize = pin.Callout.TitleFontSize;
                                        pin.Callout.SubtitleFontColor = Microsoft.Maui.Graphics.Colors.Black;
                                        pin.Callout.SubtitleTextAlignment = TextAlignment.Start;
                                        pin.Callout.ShadowWidth = 0;
                                        pin.Callout.StrokeWidth = 0;
                                        pin.Callout.CalloutClicked += (s, b) => { b.Handled = true; pin.HideCallout(); };

                                        mapView.Pins.Add(pin);
                                    }
                                    catch (Exception) { }
                                }
                            }
                            catch (Exception) { }
                        });
                    }
                    break;
            }

        }
        catch (Exception) { }

    }



}
