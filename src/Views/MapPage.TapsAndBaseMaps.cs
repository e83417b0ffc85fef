/*
 * Handles taps, long presses and menu buttons on the map page, and manages the base map layer. A
 * single tap drops a pin labelled with its nautical-mile distance to App.CurrentPosition. A double
 * tap or long press opens an action sheet that leads to the waypoint, log entry, weather or
 * tide-station flows. Base maps are layers tagged "Basemap": LoadBasemaps removes them, then
 * either adds an OpenStreetMap layer directly or starts LoadWmts on a background task. For the
 * heading line, GetAverageBearing produces a bearing, Destination projects an endpoint from it,
 * and DrawHeadingLine swaps in a polyline labelled "HeadingLine" under a lock on
 * mapView.Drawables.
 */
using System.Collections.Concurrent;
using System.Linq;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Microsoft.Maui.Media;
using Mapsui.Styles;
using Mapsui.UI;
using BrideZa.ViewModels.ModalViewModels;
using BrideZa.Models;
using System.Threading;
using Mapsui.UI.Maui;
using Mapsui.Widgets.ScaleBar;
using Coordinate = NetTopologySuite.Geometries.Coordinate;
using Position = Mapsui.UI.Maui.Position;
using Color = Microsoft.Maui.Graphics.Color;
using Location = Microsoft.Maui.Devices.Sensors.Location;
using Polyline = Mapsui.UI.Maui.Polyline;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Mapsui.Tiling;
using Colors = Microsoft.Maui.Graphics.Colors;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Picker = Microsoft.Maui.Controls.Picker;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Devices;
using TextAlignment = Microsoft.Maui.TextAlignment;
using System.Text.Json;
using CoordinateSharp;
using Exception = System.Exception;
using System.Threading.Tasks;
using NetTopologySuite.Geometries;
using Mapsui.UI.Objects;
using Mapsui.Tiling.Layers;
using BruTile.Cache;
using Map = Mapsui.Map;
using Microsoft.Maui;
using BruTile;
using BruTile.Web;
using System.Collections.Generic;
using System.Net.Http;
using BruTile.Wmts;
using BrideZa.ViewModels;
namespace BrideZa.Views;

public partial class MapPage : ContentPage
{
    /// <summary>
    /// Returns true only when LocationWhenInUse ends up granted. Unknown or Denied triggers one
    /// request, and a refusal shows an alert. Any other status, and any exception, returns false.
    /// </summary>
    async Task<bool> RequestLocationPermission()
    {
        try
        {
            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status == PermissionStatus.Granted)
            {
                return true;
            }
            
            // Statuses other than Unknown and Denied skip the request and reach the final
            // comparison, which returns false for them.
            if (status == PermissionStatus.Unknown || status == PermissionStatus.Denied)
            {
                status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                if (status != PermissionStatus.Granted)
                {
                    await DisplayAlert("Location Required",
                        "Location access is needed to show your position. Please enable it in app settings.",
                        "OK");
                    return false;
                }
            }

            return status == PermissionStatus.Granted;
        }
        catch (Exception e)
        {
            return false;
        }
    }

    /// <summary>
    /// Starts StartGps on a thread-pool task so it does not block the caller, turns on location
    /// following, and starts the compass if it is not already running. Exceptions at either level
    /// are swallowed, so a device without a compass still gets GPS tracking.
    /// </summary>
    void InitializeLocationTracking()
    {
        try
        {
            // Start location updates
            Task.Run(() => StartGps());

            // Initialize map location layer
            mapView.MyLocationLayer.IsMoving = true; // Start with following enabled

            // Start compass if available
            try
            {
                if (!Compass.IsMonitoring)
                {
                    Compass.Start(SensorSpeed.Default);
                }
            }
            catch (Exception)
            {
            }
        }
        catch (Exception e)
        {
        }
    }

    /// <summary>
    /// A single tap drops a distance pin and a double tap opens the action sheet; the handler sets
    /// e.Handled in both cases. A double tap sets _waypointCount to 2, and the next single tap only
    /// resets the counter to 0 and returns, so exactly one following single tap is swallowed.
    /// </summary>
    private async void MapView_MapClicked(object? sender, MapClickedEventArgs e)
    {
        if (e.NumOfTaps < 2)
        {
            if (_waypointCount > 0)
            {
                _waypointCount = 0;
                return;
            }

            // Check for measurement point
            if (!_vm.settings.MultiplePinsAllowed)
            {
                // When only one measurement pin is allowed, earlier "distancePoint" pins are
                // removed first. The loop runs backwards so RemoveAt does not shift indexes that
                // are still to be visited. A pin whose Tag is not a string makes the cast throw;
                // the empty catch skips that pin.
                lock (mapView.Pins)
                {
                    var pinCount = mapView.Pins.Count;
                    if (pinCount > 0)
                    {
                        for (var i = pinCount - 1; i >= 0; i--)
                        {
                            try
                            {
                                if ((string)mapView.Pins[i].Tag == "distancePoint")
                                {
                                    mapView.Pins.RemoveAt(i);
                                }
                            }
                            catch
                            {

                            }
                        }
                    }

                }
            }

            // Stays "Distance NA" when App.CurrentPosition is null and the distance call throws a
            // NullReferenceException.
            var distanceLabel = "Distance NA";

            try
            {
                var point = new Location { Latitude = e.Point.Latitude, Longitude = e.Point.Longitude };
                var distance = GetDistanceBetweenPointandDevice(point, App.CurrentPosition);

                // "#.00" drops a leading zero, so 0.5 nm shows as "Distance .50nm" and 12.345 nm
                // as "Distance 12.35nm".
                distanceLabel = "Distance " + distance.NauticalMiles.ToString("#.00") + "nm";
            }
            catch (NullReferenceException ex)
            {
            }

            var pin = new Pin(mapView)
            {
                Label = distanceLabel,
                Position = e.Point,
                Address = e.Point.ToString("P DD° MM.mmm'\n|P DDD° MM.mmm'|N|S|E|W"),
                Type = PinType.Pin,
                Transparency = .5f,
                RotateWithMap = true,
                Tag = "distancePoint"
            };

            pin.Callout.TitleFontSize = _vm.settings.PinFontSize;
            pin.Callout.RotateWithMap = false;
            pin.Callout.IsClosableByClick = true;
            pin.Callout.Type = CalloutType.Detail;
            pin.Callout.Color = pin.Color;
            pin.Callout.SubtitleFontSize = pin.Callout.TitleFontSize;
            pin.Callout.SubtitleFontColor = Colors.Black;
            pin.Callout.SubtitleTextAlignment = TextAlignment.Center;
            
            // Remove the pin when its callout is clicked
            pin.Callout.CalloutClicked += (s, b) =>
            {
                b.Handled = true;
                mapView.Pins.Remove(((Callout)s).Pin);
            };

            pin.ShowCallout();

            lock (mapView.Pins)
            {
                mapView.Pins.Add(pin);
            }
        }
        else if (e.NumOfTaps == 2)
        {
            _waypointCount = 2;
            LongClick(e.Point);
        }

        e.Handled = true;
    }
    
    /// <summary>
    /// A cancelled prompt returns null and an empty name is ignored, so no waypoint is stored in
    /// either case. After the store call, the 500 ms delay comes before DisplayWaypoints redraws
    /// the waypoints.
    /// </summary>
    private async void CreateWaypoint(double lat, double lng)
    {
        var pageResult = await DisplayPromptAsync("Create Waypoint", "Waypoint Name:");

        if (pageResult != null && pageResult != "")
        {
            var newWaypoint = new Waypoint()
            {
                Name = pageResult,
                Lat = lat,
                Lng = lng,
                LoadOnMap = true
            };

            _vm.datastore.AddWaypoint(newWaypoint);

            await Task.Delay(500);
            DisplayWaypoints();
        }
    }

    /// <summary>
    /// The chosen button text is compared with each option string. "Cancel" matches none of them,
    /// so nothing happens.
    /// </summary>
    private async void LongClick(Position e)
    {
        var pageResult = await DisplayActionSheet("Action", "Cancel", null, "New Waypoint", "New Log Entry", "Get Weather", "View Tides");

        if (pageResult == "New Waypoint")
        {
            CreateWaypoint(e.Latitude, e.Longitude);
        }
        else if (pageResult == "New Log Entry")
        {
            LogEntry logEntry = new LogEntry()
            {
                Name = "New Log",
                Lat = e.Latitude,
                Lng = e.Longitude,
            };

            // The log entry travels to LogEntryPage as escaped JSON in the query string, with
            // isNew rendered as "True".
            var json = JsonSerializer.Serialize(logEntry);

            await Shell.Current.GoToAsync($"./LogEntryPage?logEntry={Uri.EscapeDataString(json)}&isNew={true}");

        }
        else if (pageResult == "Get Weather")
        {
            await Shell.Current.GoToAsync($"./WeatherDetail?lat={e.Latitude}&lng={e.Longitude}&days={_vm.settings.WeatherForcastedDefaultDays}");
        } else if (pageResult == "View Tides")
        {
            LoadTideSelection(e);
        }
    }

    /// <summary>
    /// Fetches stations near the point, computes each one's distance from the tapped position,
    /// sorts them nearest first, and keeps at most TidesListToShowOnMap. For example, 8 stations
    /// with a limit of 5 gives RemoveRange(5, 3), leaving the nearest five. The stations are then
    /// shown in the tide menu.
    /// </summary>
    private async void LoadTideSelection(Position e)
    {
        var stationList = (List<NoaaTideStations>)await _vm.datastore.GetStationsInArea(e.Latitude, e.Longitude, 1);

        foreach (var station in stationList)
        {
            // MPoint takes X as longitude and Y as latitude, matching how DistanceInKnots reads
            // its points.
            station.Distance = DistanceInKnots(new MPoint(station.lng, station.lat), new MPoint(e.Longitude, e.Latitude));
        }

        stationList = stationList.OrderBy(b => b.Distance).ToList();

        if (stationList.Count > _vm.settings.TidesListToShowOnMap)
        {
            stationList.RemoveRange(_vm.settings.TidesListToShowOnMap, stationList.Count - _vm.settings.TidesListToShowOnMap);

        }

        TideStationList.ItemsSource = stationList;
        TideStationMenuView.IsVisible = true;
    }

    /// <summary>
    /// Flat-earth approximation in metres. Latitude degrees are scaled by 10,000,000/90 m, and
    /// longitude degrees get the same scale times the cosine of the mean latitude. The result is
    /// multiplied by 0.0005399568 (1/1852) and rounded to one decimal, so it comes out in nautical
    /// miles. Example: (0,0) to (0,1) is 111,111 m, which gives 60.0. If either point is null, the
    /// 40,000,000 default returns 21598.3.
    /// </summary>
    public static double DistanceInKnots(MPoint pt1, MPoint pt2)
    {
        double distance = 40000000.0;

        if ((pt1 != null) && (pt2 != null))
        {
            // latitude height conversion to meter
            var deltaLat = (pt1.Y - pt2.Y) * 10000000 / 90;
            var height = deltaLat * deltaLat;

            // longitude width conversion to meter
            var deltaLon = (pt1.X - pt2.X) * Math.Cos((pt1.Y + pt2.Y) * Math.PI / 360) * 10000000 / 90;
            var width = deltaLon * deltaLon;

            distance = Math.Sqrt(height + width);
        }

        return Math.Round((distance * 0.0005399568), 1);
    }

    private async void MapView_MapLongClicked(object? sender, MapLongClickedEventArgs e)
    {
        LongClick(e.Point);
    }

    private void CreateMeasurement(double lat, double lng)
    {
    }

    private void MapView_TouchMove(object? sender, Mapsui.UI.TouchedEventArgs e)
    {
        StartFollow(true);
    }

    private async void MapView_PinClickedMethod(object? sender, PinClickedEventArgs e)
    {
        e.Handled = true;

        e.Pin.ShowCallout();
    }

    private async void MapView_LineClickedMethod(object? sender, DrawableClickedEventArgs e)
    {
        e.Handled = true;

        var polyine = (Polyline)sender;
        await DisplayAlert("Boundary Line", polyine.Label, "Ok");
    }

    /// <summary>
    /// Loads the base map, adds a bottom-left scale bar, and applies the rotation settings; the
    /// north button is shown only when rotation is allowed. It then enables double taps so
    /// MapClicked receives NumOfTaps == 2, and wires the pin, tap, long-press and compass handlers.
    /// </summary>
    private void StartLayout()
    {
        LoadBasemaps();

        mapView.Map.Widgets.Add(new ScaleBarWidget(_map)
        {
            TextAlignment = Mapsui.Widgets.Alignment.Center,
            HorizontalAlignment = Mapsui.Widgets.HorizontalAlignment.Left,
            VerticalAlignment = Mapsui.Widgets.VerticalAlignment.Bottom
        });
        
        mapView.RotationLock = !_vm.settings.AllowMapRotation;
        mapView.IsNorthingButtonVisible = _vm.settings.AllowMapRotation;

        mapView.UseDoubleTap = true;
        mapView.IsMyLocationButtonVisible = false;
        
        mapView.PinClicked += MapView_PinClickedMethod;
        mapView.MapClicked += MapView_MapClicked;
        mapView.MapLongClicked += MapView_MapLongClicked;

        // Setting the picker can raise BaseMap_SelectedIndexChanged. That handler's start-up and
        // timing guard decides whether it reloads the base map.
        BasemapPicker.SelectedItem = _vm.settings.BaseMapStyle;
        Compass.ReadingChanged += Compass_ReadingChanged;
    }
    
    /// <summary>
    /// Centres the map on the midpoint of sw and ne, or on a fixed position when both are null.
    /// zoomLevel is passed to CenterOnAndZoomTo as the resolution, so larger values show more of
    /// the map.
    /// </summary>
    private async void MoveDisplay(MPoint sw, MPoint ne, int zoomLevel = 800)
    {
        await Task.Delay(200);

        var width = DeviceDisplay.MainDisplayInfo.Width;
        var height = DeviceDisplay.MainDisplayInfo.Height;

        var center = new MPoint();

        if (sw == null && ne == null)
        {
            var boatPosition = new Position(58.510203, -157.816413);
            center = boatPosition.ToMapsui();
        }
        else
        {
            center.X = (sw.X + ne.X) / 2;
            center.Y = ((sw.Y + ne.Y) / 2);
        }

        mapView.Map.Navigator.CenterOnAndZoomTo(center, zoomLevel);
    }

    /// <summary>
    /// Toggles every CalloutStyle on the tapped feature, so one tap shows its callout and the next
    /// hides it. The map is refreshed whenever a feature was hit.
    /// </summary>
    private void MapView_Info(object? sender, MapInfoEventArgs? e)
    {
        if (e?.MapInfo?.Feature != null)
        {
            foreach (var style in e.MapInfo.Feature.Styles)
            {
                if (style is CalloutStyle)
                {
                    style.Enabled = !style.Enabled;
                    e.Handled = true;
                }
            }

            mapView.Refresh();
        }
    }

    /// <summary>
    /// Replaces only the first occurrence and returns the text unchanged when search is absent.
    /// Example: ReplaceFirst("a-b-c", "-", "+") gives "a+b-c".
    /// </summary>
    public string ReplaceFirst(string text, string search, string replace)
    {
        int pos = text.IndexOf(search);
        if (pos < 0)
        {
            return text;
        }

        return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
    }

    /// <summary>
    /// Returns null until _positionList holds at least AveragePositionCount entries. The first
    /// avgNumber/2 positions are averaged into one point, and all remaining positions into a second
    /// point. The CoordinateSharp bearing from the first point to the second is stored in
    /// App.Heading and returned. Example: a count of 6 with 10 positions averages items 0–2 against
    /// items 3–9.
    /// </summary>
    private double? GetAverageBearing()
    {
        var avgNumber = (int)_vm.settings.AveragePositionCount;
        double sumLat1 = 0;
        double sumLng1 = 0;

        double sumLat2 = 0;
        double sumLng2 = 0;

        if (_positionList.Count < avgNumber)
            return null;

        var positions1 = _positionList.GetRange(0, avgNumber / 2);

        foreach (var pos in positions1)
        {
            sumLat1 += pos.Latitude;
            sumLng1 += pos.Longitude;
        }

        sumLat1 = sumLat1 / (avgNumber / 2);
        sumLng1 = sumLng1 / (avgNumber / 2);

        var positions2 = _positionList.GetRange(avgNumber / 2, _positionList.Count - avgNumber / 2);

        foreach (var pos in positions2)
        {
            sumLat2 += pos.Latitude;
            sumLng2 += pos.Longitude;
        }

        sumLat2 = sumLat2 / positions2.Count;
        sumLng2 = sumLng2 / positions2.Count;

        var eager = new EagerLoad(false);
        var c1 = new CoordinateSharp.Coordinate(sumLat1, sumLng1, DateTime.Now, eager);
        var c2 = new CoordinateSharp.Coordinate(sumLat2, sumLng2, DateTime.Now, eager);

        var d = c1.Get_Distance_From_Coordinate(c2);

        App.Heading = d.Bearing;

        return d.Bearing;
    }

    /// <summary>
    /// The line length is Speed × 30 × HeadingTime × 1.9438445 (the m/s-to-knots factor). When
    /// HeadingLineType is "Distance", it is HeadingDistance nautical miles converted at 1852 m
    /// each. Any failure is written to the console and no line is drawn.
    /// </summary>
    private void DrawHeadingLine(double bearing)
    {
        try
        {
            double? distance = App.CurrentPosition.Speed * 30 * _vm.settings.HeadingTime * 1.9438445;

            if (_vm.settings.HeadingLineType == "Distance")
            {
                distance = _vm.settings.HeadingDistance * 1852;
            }

            var point = Destination((App.CurrentPosition.Latitude, App.CurrentPosition.Longitude), (double)distance, bearing);

            LineString ls = new LineString(new Coordinate[]
            {
                new Coordinate(point.Latitude, point.Longitude), new Coordinate(App.CurrentPosition.Latitude, App.CurrentPosition.Longitude)
            });

            // The previous heading line is removed before the new one is added. This keeps at most
            // one polyline labelled "HeadingLine" from this method, with its endpoint first and
            // the current position second.
            lock (mapView.Drawables)
            {
                var originalH = mapView.Drawables.Where(a => a.Label.Equals("HeadingLine"));
                mapView.Drawables.Remove(originalH.FirstOrDefault());

                Drawable geometry;

                var kmlPolygon = new Polyline
                {
                    StrokeWidth = 4,
                    StrokeColor = Color.FromArgb(_vm.settings.HeadingLineColor),
                    IsClickable = false,
                    Label = "HeadingLine"
                };

                geometry = kmlPolygon as Polyline;

                switch (geometry)
                {
                    case Polyline line:
                        line.Positions.Add(new Position(point.Latitude, point.Longitude));
                        line.Positions.Add(new Position(App.CurrentPosition.Latitude, App.CurrentPosition.Longitude));
                        break;
                }

                mapView.Drawables.Add(kmlPolygon);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }
    }

    /// <summary>
    /// Great-circle destination on a sphere of radius 6,378,001 m, taking degrees and returning
    /// degrees. Example: start (0,0), bearing 90 and distance 111,316 m give distRad = π/180, which
    /// leads to (0, 1). The longitude is not wrapped, so it can pass ±180.
    /// </summary>
    public static (double Latitude, double Longitude) Destination((double Latitude, double Longitude) startPoint, double distance, double bearing)
    {
        const int radius = 6378001; // radius of the earth in meters
        var distRad = distance / radius;
        var brngRad = bearing * (Math.PI / 180);

        var latStart = startPoint.Latitude * (Math.PI / 180);
        var lonStart = startPoint.Longitude * (Math.PI / 180);

        var latEnd = Math.Asin(Math.Sin(latStart) * Math.Cos(distRad) + Math.Cos(latStart) * Math.Sin(distRad) * Math.Cos(brngRad));
        var lonEnd = lonStart + Math.Atan2(Math.Sin(brngRad) * Math.Sin(distRad) * Math.Cos(latStart), Math.Cos(distRad) - Math.Sin(latStart) * Math.Sin(latEnd));

        var result = (Latitude: latEnd * (180 / Math.PI), Longitude: lonEnd * (180 / Math.PI));

        return result;
    }

    /// <summary>
    /// Solves p1 + t1·(p2−p1) = p3 + t2·(p4−p3). Example: p1 (0,0), p2 (2,2), p3 (0,2) and p4 (2,0)
    /// give denominator 8 and t1 = t2 = 0.5. That puts the intersection at (1,1), and the segments
    /// cross.
    /// </summary>
    void FindIntersection(PointF p1, PointF p2, PointF p3, PointF p4,
        out bool linesIntersect, out bool segmentsIntersect,
        out PointF intersection, out PointF closeP1, out PointF closeP2)
    {
        // Get the segments' parameters.
        var dx12 = p2.X - p1.X;
        var dy12 = p2.Y - p1.Y;
        var dx34 = p4.X - p3.X;
        var dy34 = p4.Y - p3.Y;

        // Solve for t1 and t2
        var denominator = (dy12 * dx34 - dx12 * dy34);

        var t1 =
            ((p1.X - p3.X) * dy34 + (p3.Y - p1.Y) * dx34)
            / denominator;
        // A zero denominator with a nonzero numerator divides to infinity, so all outputs are set
        // to NaN and both flags to false.
        if (float.IsInfinity(t1))
        {
            // The lines are parallel (or close enough to it).
            linesIntersect = false;
            segmentsIntersect = false;
            intersection = new PointF(float.NaN, float.NaN);
            closeP1 = new PointF(float.NaN, float.NaN);
            closeP2 = new PointF(float.NaN, float.NaN);
            return;
        }

        linesIntersect = true;

        var t2 =
            ((p3.X - p1.X) * dy12 + (p1.Y - p3.Y) * dx12)
            / -denominator;

        // Find the point of intersection.
        intersection = new PointF(p1.X + dx12 * t1, p1.Y + dy12 * t1);

        // The segments intersect if t1 and t2 are between 0 and 1.
        segmentsIntersect =
            ((t1 >= 0) && (t1 <= 1) &&
             (t2 >= 0) && (t2 <= 1));

        // Find the closest points on the segments.
        if (t1 < 0)
        {
            t1 = 0;
        }
        else if (t1 > 1)
        {
            t1 = 1;
        }

        if (t2 < 0)
        {
            t2 = 0;
        }
        else if (t2 > 1)
        {
            t2 = 1;
        }

        closeP1 = new PointF(p1.X + dx12 * t1, p1.Y + dy12 * t1);
        closeP2 = new PointF(p3.X + dx34 * t2, p3.Y + dy34 * t2);
    }
    
    private async void LoadSettings(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("./SettingsPage");
        popupMenuView.IsVisible = false;
    }
    
    /// <summary>
    /// EagerLoad(false) switches off CoordinateSharp's eager computation of extra data; only the
    /// distance is needed here. The returned Distance provides the NauticalMiles value used for pin
    /// labels.
    /// </summary>
    private CoordinateSharp.Distance GetDistanceBetweenPointandDevice(Location mapPoint, Location devicePosition)
    {
        var eager = new EagerLoad(false);
        var c1 = new CoordinateSharp.Coordinate(mapPoint.Latitude, mapPoint.Longitude, new DateTime(), eager);
        var c2 = new CoordinateSharp.Coordinate(devicePosition.Latitude, devicePosition.Longitude, new DateTime(), eager);

        return new CoordinateSharp.Distance(c1, c2);
    }

    /// <summary>
    /// Toggles the popup menu with a 300 ms fade. When opening, _filterMenuOpeningDelay stays true
    /// for one second. When closing, the fade is not awaited, so the 500 ms delay lets it finish
    /// before the menu is hidden and the settings are saved.
    /// </summary>
    private async void FilterMenu_Clicked(object sender, EventArgs e)
    {
        if (popupMenuView.IsVisible == false)
        {
            popupMenuView.Opacity = 0;
            _filterMenuOpeningDelay = true;
            popupMenuView.IsVisible = true;

            popupMenuView.FadeTo(1, 300);
            await Task.Delay(1000);
            _filterMenuOpeningDelay = false;
        }
        else
        {
            popupMenuView.FadeTo(0, 300);
            await Task.Delay(500);
            popupMenuView.IsVisible = false;
            _vm.SaveSettings();
        }
    }

    private async void PushWaypointsPage(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("./ViewWaypointsPage");
        popupMenuView.IsVisible = false;
    }

    /// <summary>
    /// The button's CommandParameter carries the notification to remove from the view model's list.
    /// </summary>
    private void CloseNotification_Clicked(object sender, EventArgs e)
    {
        var notification = (Notification)((Button)sender).CommandParameter;
        _vm.NotificationList.Remove(notification);
    }

    /// <summary>
    /// Removes the tapped notification, stores it in App.SelectedNotification and switches to the
    /// tools tab. A failed cast or shell lookup is swallowed.
    /// </summary>
    private void Notification_Tapped(object sender, EventArgs e)
    {
        try
        {
            var notification = (Notification)((TappedEventArgs)e).Parameter;
            _vm.NotificationList.Remove(notification);
            App.SelectedNotification = notification;

            ((AppShell)Application.Current.MainPage).ChangeTab("ToolsTab");
        }
        catch (Exception exception)
        {
        }
    }

    private void TideDetails_OnTapped(object sender, EventArgs e)
    {
    }

    private async void TideDetails_OnClicked(object sender, EventArgs e)
    {
        // The station is passed to TideViewModal as JSON in the query string.
        var json = JsonSerializer.Serialize(_tideVm.Station);
        await Shell.Current.GoToAsync($"./TideViewModal?NoaaTideStation={json}");
    }

    private void CheckDeviceOrientation()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var w = DeviceDisplay.MainDisplayInfo.Width;
            var h = DeviceDisplay.MainDisplayInfo.Height;
        });
    }

    /// <summary>
    /// Runs on the main thread, as display settings require, and only applies AlwaysOnDisplay once
    /// the settings are loaded.
    /// </summary>
    public void CheckScreenLock()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                if (_vm?.settings != null)
                {
                    DeviceDisplay.KeepScreenOn = _vm.settings.AlwaysOnDisplay;
                }
            }
            catch (Exception exception)
            {
            }
        });
    }

    private void OnMainDisplayInfoChanged(object sender, DisplayInfoChangedEventArgs e)
    {
        CheckDeviceOrientation();
    }

    /// <summary>
    /// Reloads only after start-up has finished and more than 500 ms have passed since _dateTime.
    /// It saves the chosen style, flags overlays for refresh, swaps the base map, and 500 ms later
    /// runs CheckforOverlays.
    /// </summary>
    private async void BaseMap_SelectedIndexChanged(object sender, EventArgs e)
    {
        var span = DateTime.Now - _dateTime;
        // not sure what the issue was perhaps when map raster load at the same time as picker exception is thrown

        if (_delayStartFinished && span.TotalMilliseconds > 500)
        {
            var value = (Picker)sender;
            _vm.settings.BaseMapStyle = (string)value.SelectedItem;

            App.RefreshMapOverlays = true;

            LoadBasemaps();

            await Task.Delay(500);
            CheckforOverlays(false, false);
        }
    }

    /// <summary>
    /// The tagged layers are copied to a list before removal, so Map.Layers is not modified while
    /// it is being enumerated. If settings are null or the internet check fails, the old base map
    /// is still removed but no new one is added.
    /// </summary>
    private void LoadBasemaps()
    {
        var layers = new List<ILayer>();

        try
        {
            foreach (var e in mapView.Map.Layers.Where(e => (string)e.Tag == "Basemap").ToList())
            {
                if (e.Tag == "Basemap")
                {
                    layers.Add(e);
                }
            }

            foreach (var l in layers)
            {
                mapView.Map.Layers.Remove(l);
            }
        }
        catch (Exception ex)
        {
        }

        try
        {
            if (_vm.settings == null || App.GlobalAWSService.InternetCheck() == false)
                return;

            // Restore basemap
            if (_vm.settings.BaseMapStyle == "NOAA")
            {
                Task.Run(() => LoadWmts(App.ConstantsVar.NOAAChartsURL + "/arcgis/rest/services/MarineChart_Services/NOAACharts/MapServer/WMTS"));
            }
            else if (_vm.settings.BaseMapStyle == "Satellite")
            {
                Task.Run(() => LoadWmts(App.ConstantsVar.MapboxURL + "/styles/v1/example-user/YOUR_MAPBOX_STYLE_ID/wmts?access_token=YOUR_MAPBOX_ACCESS_TOKEN"));
            }
            else
            {
                var tileLayer = OpenStreetMap.CreateTileLayer();
                tileLayer.Tag = "Basemap";

                mapView.Map.Layers.Add(tileLayer);
            }
        }
        catch (Exception e)
        {
        }
    }

    /// <summary>
    /// Downloads a WMTS capabilities document with a timeout of GeneralTimeout seconds and takes
    /// the first tile source. It attaches DefaultCache when one is set, then adds a layer tagged
    /// "Basemap".
    /// </summary>
    public async void LoadWmts(string url, bool initialLoad = true)
    {
        try
        {
            if (App.GlobalAWSService.InternetCheck() == false)
                return;

            using var httpClient = new HttpClient();
            httpClient.Timeout = new TimeSpan(0, 0, App.ConstantsVar.GeneralTimeout);
            using var inputStream = await httpClient.GetStreamAsync(url);

            var tileSources = WmtsParser.Parse(inputStream, BoundingBoxAxisOrderInterpretation.Natural);
            var tileSource = tileSources.First();

            if (DefaultCache != null)
                tileSource.PersistentCache = DefaultCache;

            mapView.Map.Layers.Add(new TileLayer(tileSource) { Name = tileSource.Name, Tag = "Basemap" });
        }
        catch (Exception ex)
        {
            // try again if there is a failure
            if (initialLoad)
            {
                await Task.Delay(2000);
                LoadWmts(url, false);
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage.DisplayAlert("Map Error",
                        "Unable to load online basemap. Please try another map or load an offline map.", "Ok");
                });
            }
        }
    }
    public string Name => "4 WMS called tiled";
    public string Category => "Data";
    /// <summary>
    /// Shared by every MapPage. While it is null, WMTS tile sources get no persistent cache.
    /// </summary>
    public static IPersistentCache<byte[]>? DefaultCache { get; set; }

    /// <summary>
    /// Wraps the source from CreateTileSource in a layer tagged "Basemap", so LoadBasemaps removes
    /// it like the other base maps.
    /// </summary>
    public static ILayer WmsCreateLayer()
    {
        return new TileLayer(CreateTileSource())
        {
            Name = "Layer",
            Tag = "Basemap"
        };
    }

}
