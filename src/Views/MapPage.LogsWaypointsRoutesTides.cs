using Amazon.Runtime.Internal;
using BrideZa.Models;
using BrideZa.Services;
using BrideZa.ViewModels;
using BrideZa.ViewModels.ModalViewModels;
using CoordinateSharp;
using CsvHelper;
using CsvHelper.Configuration;
using Iot.Device.Media;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Styles;
using Mapsui.UI;
using Mapsui.UI.Maui;
using Mapsui.UI.Maui.Extensions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;
using NetTopologySuite;
using System.Formats.Tar;
using System.Text.Json;
using Polyline = Mapsui.UI.Maui.Polyline;
using Color = Microsoft.Maui.Graphics.Color;
using Point = Microsoft.Maui.Graphics.Point;
using Position = Mapsui.UI.Maui.Position;
using System.Reflection;
using System.Net.Sockets;
using System.Net.WebSockets;
using Microsoft.Maui.ApplicationModel;
using Shiny.Locations;
using Mapsui.Tiling.Layers;
using Mapsui.Nts.Extensions;
using NetTopologySuite.Geometries;
using System.Net.Http;
using System.Web;
using System.Threading;
using Microsoft.Maui.Controls.Shapes;
#if ANDROID
using Android.Media;
#endif

namespace BrideZa.Views;

using Map = Mapsui.Map;

public partial class MapPage : ContentPage
{
    #region Logs
    /// <summary>
    /// Loads all the logs in the datastore
    /// </summary>
    private async void LoadLogs()
    {
        try
        {
            //Incase of updates
            RemoveLogEntryPins();

            if (_vm.settings.DisplayLogs)
            {
                var logs = await _vm.datastore.GetLogEntries();

                foreach (var log in logs)
                {
                    try
                    {
                        var assembly = typeof(MapPage).Assembly;

                        var arrayOfResources = assembly.GetManifestResourceNames().ToList();
                        bool resourcerasFound = true;
                        foreach (var r in arrayOfResources)
                        {
                            if (r == log.IconSource)
                            {
                                resourcerasFound = false;
                                break;
                            }
                        }
                        if (resourcerasFound)
                            log.IconSource = "DrasaRo.Resources.Icons.default.png";

                        var name = "LogEntry_" + log.GUID;

                        if (_vm.LogStartTimeFilter.Ticks < log.DateTicks.Ticks && _vm.LogEndTimeFilter.Ticks > log.DateTicks.Ticks)
                        {
                            if (!NameInPins(name))
                            {
                                if (log.Lat != null && log.Lng != null)
                                {
                                    if (CheckOnlyCatchesNeeded(log))
                                    {
                                        using (var iconStream = assembly.GetManifestResourceStream(log.IconSource))
                                        {
                                            var icon = iconStream.ToBytes();

                                            var pin = new Pin(mapView)
                                            {
                                                Label = log.Name ?? "",
                                                Position = new Position((double)log.Lat, (double)log.Lng),
                                                Type = PinType.Pin,
                                                Anchor = new Point(0, 0),
                                                Icon = icon,
                                                Rotation = log.IconRotation,
                                                Scale = _vm.settings.LogPinScale * 0.1f,
                                                Transparency = _vm.settings.WaypointTransparency * 0.1f,
                                                RotateWithMap = true,
                                                Color = Colors.Blue,
                                                Tag = name
                                            };

                                            pin.Callout.TitleFontSize = _vm.settings.PinFontSize;
                                            pin.Callout.RotateWithMap = false;
                                            pin.Callout.IsClosableByClick = true;
                                            pin.Callout.Type = CalloutType.Detail;
                                            pin.Callout.Color = pin.Color;
                                            pin.Callout.SubtitleFontSize = pin.Callout.TitleFontSize;
                                            pin.Callout.SubtitleFontColor = Colors.Black;
                                            pin.Callout.SubtitleTextAlignment = TextAlignment.Center;
                                            pin.MaxVisible = ((double)_vm.settings.LogZoomLevel).ToMapsuiResolution();
                                            pin.Callout.CalloutClicked += (s, a) => {
                                                try
                                                {
                                                    if (a.NumOfTaps == 1)
                                                    {
                                                        a.Handled = true;
                                                        ((Callout)s).Pin.HideCallout();
                                                    }
                                                    else
                                                    {
                                                        a.Handled = true;
                                                        PushLogPage(log);
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                }
                                            };
                                            mapView.Pins.Add(pin);
                                        }
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception)
                    {
                        //Naked exception (ignoring it)
                    }
                }
            }
        }
        catch (Exception)
        {
            //Naked exception (ignoring it)
        }



    }
    public byte[] ImageDataFromResource(string r)
    {
        var assembly = typeof(MapPage).GetTypeInfo().Assembly;

        byte[] imageData = null;

        var arrayOfResources = assembly.GetManifestResourceNames();

        using (var resFilestream = assembly.GetManifestResourceStream(r))
        {
            if (resFilestream != null)
            {
                var fl = resFilestream.Length;

                imageData = new byte[fl];
                resFilestream.Read(imageData, 0, (int)fl);
            }
        }

        return imageData;
    }

    /// <summary>
    /// This dictates if logs are shown with a "use" catch limit, used for cleaning up the map
    /// <br></br>
    /// True: Shows the log
    /// False, the log has no catches
    /// </summary>
    /// <param name="log"></param>
    /// <returns></returns>
    private bool CheckOnlyCatchesNeeded(LogEntry log)
    {
        if (_vm.OnlyShowLogsWCatches)
        {
            if(log.Catches.Count > 0)
                return true;
            return false;
        }
        return true;
    }
    //Used for bringing up historic log entries
    private async void PushLogPage(LogEntry log)
    {
        var jsonLog = JsonSerializer.Serialize(log);
        await Shell.Current.GoToAsync($"./LogEntryPage?logEntry={Uri.EscapeDataString(jsonLog)}&isNew={false}");
    }
    //This is used for changing logs that are loaded
    private bool NameInPins(string name)
    {
        foreach (var pin in mapView.Pins)
        {
            if ((pin.Tag as string).Contains(name))
                return true;
        }
        return false;
    }
    #endregion

    #region Logs
    private void LogEntryTimeChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_delayStartFinished)
        {
            RemoveLogEntryPins();
            LoadLogs();
        }
    }
    #endregion

    #region Waypoints
    private async void WaypointRecieved(object sender, WaypointsMsgReceivedEventHandler e)
    {
        //Short delay so it doesn't happen immediately, cuasing a short freeze
        if (!_loadingWaypoints)
        {
            _loadingWaypoints = true;
            await Task.Delay(1000);
            DisplayWaypoints();
            _loadingWaypoints = false;
        }


    }

    public async void CreateSystemLabelLayer()
    {
        var layer = new MemoryLayer
        {
            Features = await CreateFeatureWithDefaultStyle(),
            Name = "SoundSystemLayer",
            IsMapInfoLayer = true
        };

        // Add the layer to the map
        if (mapView.Map.Layers.All(l => l.Name != layer.Name))
        {
            mapView.Map.Layers.Add(layer);
        }
        else
        {
            // Update the existing layer
            var existingLayer = (MemoryLayer)mapView.Map.Layers.First(l => l.Name == layer.Name);
            existingLayer.Features = layer.Features;
        }

        // Refresh the map
        mapView.Refresh();
    }
    private async Task<List<Mapsui.IFeature>> CreateFeatureWithDefaultStyle()
    {
        var features = new List<Mapsui.IFeature>();
        var newWayPoints = await _vm.datastore.GetWaypoints(true);

        foreach (var waypoint in newWayPoints)
        {
            if (waypoint.WayPointType == "SystemCreated")
            {
                var pointFeature = new PointFeature(new Mapsui.MPoint(new Position(waypoint.Lat, waypoint.Lng).ToMapsui()));
                pointFeature.Styles.Add(new LabelStyle()
                {
                    Text = waypoint.Name,
                    BackColor = new Mapsui.Styles.Brush { Color = Mapsui.Styles.Color.White },
                    CollisionDetection = true,
                    Opacity = _layerOpacity
                });

                const float opacity = 0.2f;
                pointFeature.Styles.Add(new VectorStyle
                {
                    Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.Transparent),
                    Outline = new Pen(Mapsui.Styles.Color.Transparent, 0),
                    Opacity = opacity,
                    MaxVisible = App.AppSettings.SystemWaypointZoomLevel + waypoint.VisibleZoomEdit,
                });
                features.Add(pointFeature);
            }
        }

        return features;
    }


    private void DisplayWaypoints_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        DisplayWaypoints();
        CreateSystemLabelLayer();
    }
    private async void DisplayWaypoints()
    {

        try
        {
            if (_isLoadingWaypoints)
            {
                return;
            }
            _isLoadingWaypoints = true;
            var waypoints =  await Task.Run(async () =>
            {
                if (_vm?.settings?.DisplayWaypoints == true)
                {
                    return await _vm.datastore.GetWaypoints();
                }
                else
                {
                    return new List<Waypoint>();
                }
            });


            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    RemoveWaypoints();

                    foreach (var waypoint in waypoints)
                    {
                        if (_vm.settings.DisplayWaypoints && waypoint.LoadOnMap)
                        {
                            if(waypoint.WayPointType == "UserCreated")
                                CreateWaypointPin(waypoint);
                        }
                    }
                }
                catch (Exception)
                {
                }

                _isLoadingWaypoints = false;

            });

        }
        catch (Exception)
        {
                _isLoadingWaypoints = false;
        }
    }
    private void CreateWaypointPin(Waypoint waypoint)
    {
        var assembly = typeof(MapPage).GetTypeInfo().Assembly;

        var arrayOfResources = assembly.GetManifestResourceNames().ToList();
        bool resourcerasFound = true;
        foreach (var r in arrayOfResources)
        {
            if (r == waypoint.IconSource)
            {
                resourcerasFound = false;
                break;
            }
        }
        if (resourcerasFound)
            waypoint.IconSource = "DrasaRo.Resources.Icons.default.png";


        using (var iconStream = assembly.GetManifestResourceStream(waypoint.IconSource))
        {
            var icon = iconStream.ToBytes();



            var pin = new Pin(mapView)
            {
                Label = waypoint.Name ?? "",
                Position = new Position(waypoint.Lat, waypoint.Lng),
                Address = waypoint.Description,
                Type = PinType.Pin,
                Icon = icon,
                Scale = _vm.settings.WaypointPinScale * 0.1f,
                Anchor = new Point(0, 0),
                Transparency = 0.5f,
                RotateWithMap = true,
                Rotation = waypoint.Rotation,
                Color = Color.FromArgb(_vm.settings.WaypointColor),
                Tag = "waypoint"
            };
            pin.Callout.TitleFontSize = _vm.settings.PinFontSize;
            pin.Callout.RotateWithMap = false;
            pin.Callout.IsClosableByClick = true;
            pin.Callout.Type = CalloutType.Detail;
            pin.Callout.SubtitleFontSize = pin.Callout.TitleFontSize;
            pin.Callout.SubtitleFontColor = Colors.Black;
            pin.Callout.SubtitleTextAlignment = TextAlignment.Center;
            pin.MaxVisible = ((double)_vm.settings.WaypointZoomLevel).ToMapsuiResolution();
            pin.Callout.CalloutClicked += (s, a) => {
                try
                {
                    if (a.NumOfTaps == 1)
                    {
                        a.Handled = true;
                        ((Callout)s).Pin.HideCallout();
                    }
                    else
                    {
                        a.Handled = true;
                        PushWayPointEditPage(waypoint);
                    }
                }
                catch (Exception)
                {
                }
            };

            //Don't duplicate a waypoint
            if (!mapView.Pins.Contains(pin))
                mapView.Pins.Add(pin);
        }
    }
    private async void PushWayPointEditPage(Waypoint waypoint)
    {
        try
        {
            var jsonWaypoint = HttpUtility.UrlEncode(JsonSerializer.Serialize(waypoint));
            await Shell.Current.GoToAsync($"./EditWaypointPage?waypoint={jsonWaypoint}");
        }
        catch (Exception)
        {
            await DisplayAlert("Navigation Error", "Could not navigate to waypoint editing page", "OK");
        }

    }
    //Removes all waypoints
    private void RemoveWaypoints()
    {
        var removePins = new List<Pin>();
        foreach (var pin in mapView.Pins)
        {
            try
            {
                if ((pin.Tag as string).Contains("waypoint"))
                {
                    pin.HideCallout();
                    removePins.Add(pin);
                }
            }
            catch (Exception)
            {
                //Nasty
            }
        }
        foreach (var removePin in removePins)
        {
            mapView.Pins.Remove(removePin);
        }
    }
    #endregion

    #region Routes
    async void PushRoutesPage(System.Object sender, System.EventArgs e)
    {
        popupMenuView.IsVisible = false;
        await Shell.Current.GoToAsync("./RoutesList");
    }
    private void DisplayRoutes_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_delayStartFinished)
        {
            LoadRoutes();
        }
    }
    private async void LoadRoutes()
    {
        try
        {
            //Incase of updates
            RemoveRoutes();
            var colorSet = new Microsoft.Maui.Graphics.Converters.ColorTypeConverter();

            if (_vm.settings.DisplayRoutes)
            {
                IEnumerable<Waypoint> waypoints = await _vm.datastore.GetWaypoints();
                var routes = await _vm.datastore.GetRoutes();
                foreach (var route in routes)
                {

                    if (route.LoadOnMap)
                    {

                        // Assuming route.Waypoints is a List<string>
                        List<Waypoint> routeWaypoints = new List<Waypoint>();

                        foreach (string waypointGuid in route.Waypoints)
                        {
                            // Use LINQ to find the waypoint with the matching GUID
                            var matchingWaypoint = waypoints.FirstOrDefault(waypoint => waypoint.GUID == waypointGuid);
                            if (matchingWaypoint != null)
                                routeWaypoints.Add(matchingWaypoint);
                        }
                        lock (mapView.Drawables)
                        {
                            var drawing = new Polyline()
                            {
                                StrokeWidth = 4,
                                StrokeColor = (Color)colorSet.ConvertFromInvariantString(route.ColorLine),
                                IsClickable = true,
                                Label = route.Name,
                                Tag = "Route"
                            };
                            if (drawing is Polyline polyline)
                            {
                                foreach (var waypoint in routeWaypoints)
                                {
                                    polyline.Positions.Add(new Position(waypoint.Lat, waypoint.Lng));
                                }
                            }
                            mapView.Drawables.Add(drawing);
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private void RemoveRoutes()
    {
        var removeDraws = new List<Mapsui.UI.Objects.Drawable>();
        foreach (var draw in mapView.Drawables)
        {
            try
            {
                if (draw.Tag != null && (draw.Tag as string).Contains("Route"))
                {
                    removeDraws.Add(draw);
                }
            }
            catch (Exception)
            {
                //Nasty
            }
        }
        foreach (var draw in removeDraws)
        {
            try
            {
                mapView.Drawables.Remove(draw);
            }
            catch (Exception)
            {
                //Nasty
            }
        }
        
        
    }
    #endregion

    #region Tides

    #region Tide marker elements
    private async void LoadTideStationsList_Clicked(object sender, EventArgs e)
    {

        await Shell.Current.GoToAsync($"./TideStationList");

    }
    
    private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
    {
        var name = (e as TappedEventArgs)?.Parameter;
        NoaaTideStations selectedTideStation = (NoaaTideStations)name;

        if (_tideOverlaySelectionEnabled)
        {
            _tideOverlayStation = selectedTideStation;
            _tideOverlaySelectionEnabled = false;
            TideStationMenuView.IsVisible = false;
            TideOverlayStackLayout.BindingContext = _tideVm = new TideViewModalViewModel(
                _tideOverlayStation, DateTime.Now) { UpdateTidesOnDayChange = true};
            TideOverlayView.IsVisible = true;
        }
        else
        {
            var jsonStation = JsonSerializer.Serialize(selectedTideStation);
            await Shell.Current.GoToAsync($"./TideViewModal?NoaaTideStation={jsonStation}");

        }

    }
    private void TideMenuGestureRecognizer_Tapped_1(object sender, EventArgs e)
    {
        TideStationMenuView.IsVisible = false;
    }
    private void TideMenuChangeTide_Tapped(object sender, EventArgs e)
    {
            _tideOverlayStation = null;
            TideOverlayView.IsVisible = false;
            _tideOverlaySelectionEnabled = true;

            var CurrentPosition = new Position(App.CurrentPosition.Latitude, App.CurrentPosition.Longitude);
            LoadTideSelection(CurrentPosition);
    }

    private async void WatchAlarm_Clicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("./WatchAlarmControlModal");
    }
    #endregion
    #region Tide Overlay methods
    private void TideOverlayGestureRecognizer_Tapped(object sender, EventArgs e)
    {
        TideOverlayView.IsVisible = false;
    }
    private async void TideOverlay_Clicked(object sender, EventArgs e)
    {
        if(_tideOverlayStation == null)
        {
            var result = await DisplayAlert("Tide Station", "To enable the tide overlay please select a tide station.", "Ok", "Cancel");
            if (result)
            {
                _tideOverlaySelectionEnabled = true;
                var CurrentPosition = new Position(App.CurrentPosition.Latitude, App.CurrentPosition.Longitude);

                LoadTideSelection(CurrentPosition);
            }
        }
        else
        {
            TideOverlayStackLayout.BindingContext = _tideVm = new TideViewModalViewModel(
                _tideOverlayStation, DateTime.Now);
            TideOverlayView.IsVisible = true;
        }
    }
    #endregion

    #endregion

    private async void TEST_Button_Clicked1(object sender, EventArgs e)
    {
        App.StartLocationShare();
    }

    private async void TEST_Button_Clicked2(object sender, EventArgs e)
    {
        DisplayAlert("WebSocket Status", App.LocationSharing.client.State.ToString(), "Ok");
    }

    private async void TEST_Button_Clicked3(object sender, EventArgs e)
    {
        DisplayAlert("Last Websocket message:", _lastWebsocketRecieved, "Ok");
    }

    private async void TEST_Button_Clicked4(object sender, EventArgs e)
    {
       var newNotification = new Notification()
        {
            Message = "New text",
            Timeout = 3
        };
        _vm.NotificationList.Add(newNotification);
    }
}
