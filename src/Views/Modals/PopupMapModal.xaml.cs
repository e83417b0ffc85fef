/*
 * Shows a map in a modal page where the user picks a point by tapping, picks a tide station from
 * its pins, or views a track line and catch pins, and sends the choice back through
 * WeakReferenceMessenger when the page goes away. The constructor loads the settings first, then
 * adds an online tile base layer and the enabled MBTiles overlays from local storage. OnAppearing
 * reads the starting position, mode string, track id and catches from the view model, loads the
 * matching pins or line, and centers the map. Tap and callout handlers set the shared fields pos
 * and TideStation, and OnDisappearing reads them to decide which message to send.
 */
using BrideZa.Models;
using BrideZa.Services;
using BrideZa.ViewModels.ModalViewModels;
using BruTile;
using BruTile.Cache;
using BruTile.MbTiles;
using BruTile.Wmts;
using CommunityToolkit.Mvvm.Messaging;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Styles;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Maui;
using Mapsui.UI.Maui.Extensions;
using Mapsui.Widgets;
using Mapsui.Widgets.PerformanceWidget;
using Microsoft.Extensions.DependencyInjection;
using NetTopologySuite.Algorithm;
using Newtonsoft.Json;
using SkiaSharp;
using System.Collections.Concurrent;

namespace BrideZa.Views.Modals;

public partial class PopupMapModal : ContentPage
{
    PopupMapModalViewModel vm;
    public NoaaTideStations TideStation;
    /// <summary>
    /// The point to send back when the page closes; OnAppearing seeds it from the view model, a map
    /// tap replaces it, and clicking the location pin's callout clears it so nothing is sent.
    /// </summary>
    Mapsui.UI.Maui.Position? pos;
    Mapsui.Map map;
    public ISQLiteDatastore SqlDataStore { get; }
    public PopupMapModal()
    {
        SqlDataStore = Application.Current.Handler.MauiContext.Services.GetService<ISQLiteDatastore>();
        map = new Mapsui.Map
        {
            CRS = "EPSG:3857",
        };

        InitializeComponent();
        BindingContext = vm = new PopupMapModalViewModel();
        // Called without await, so settings, base map and overlays finish loading after the
        // constructor has returned.
        DelayedStart();
    }
    public async void DelayedStart()
    {
         // Settings are awaited before LoadMap and CheckforOverlays because both read
         // App.AppSettings (rotation, beta options).
         App.AppSettings = await SqlDataStore.GetSetting(1);
        LoadMap();
        CheckforOverlays();
    }
    protected override void OnDisappearing()
    {
        try
        {
            if (pos.HasValue)
            {
                // Both "GetLocation" and any "GetCatchLocation-" string contain "Location", so
                // this check routes both kinds of request into the branches below.
                if (vm.MessageString.Contains("Location"))
                {
                    if (vm.MessageString == "GetLocation")
                    {
                        WeakReferenceMessenger.Default.Send(new LocationMessage(pos.Value));
                    }
                    else if (vm.MessageString.StartsWith("GetCatchLocation-"))
                    {
                        // For example "GetCatchLocation-abc" gives the key "abc", which goes back
                        // with the point so the receiver can tell which catch asked.
                        string uniqueKey = vm.MessageString.Replace("GetCatchLocation-", "");
                        WeakReferenceMessenger.Default.Send(new CatchLocationMessage((uniqueKey, pos.Value)));
                    }
                }
            }
            // TideStation is only set by the tide pin callout click, so this sends only after the
            // user picked a station; an exception earlier in the try skips this send.
            if (vm.MessageString == "TideStations" && TideStation != null)
            {
                WeakReferenceMessenger.Default.Send(new TideStationMessage(TideStation.id));
            }
        }
        catch(Exception)
        {
            //no pos and exits
        }
        base.OnDisappearing();
    }
    protected override void OnAppearing()
    {
       
        if (vm.MapsuiPosition.HasValue)
        {
            // Seeding pos here means closing the page without tapping still sends back the
            // starting position.
            pos = vm.MapsuiPosition;
        }
        if (vm.MessageString == "TideStations")
        {
            vm.Title = "Tide Stations";
            LoadTides();
        }
        if (vm.TrackLineGUID != null)
        {
            DisplayTrackLine(vm.TrackLineGUID);
        }
        try
        {
            LoadCatches(vm.Catches);
            LoadCenterandPins();
        }catch(Exception)
        {
            //no catches und exit
        }
        
        base.OnAppearing();
    }
    private async void BackButton(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }
    /// <summary>
    /// With a start position, stations are fetched around it by GetStationsInArea; otherwise
    /// GetTideStations is called with two empty strings. Each station becomes a green pin whose
    /// callout, when clicked, stores the station and navigates back, and that departure triggers
    /// OnDisappearing to send its id.
    /// </summary>
    private async void LoadTides()
    {
        IEnumerable<NoaaTideStations> stations;
        if (vm.MapsuiPosition.HasValue)
        {
           stations= await SqlDataStore.GetStationsInArea(vm.MapsuiPosition.Value.Latitude, vm.MapsuiPosition.Value.Longitude, 3);
        }
        else
        {
            stations= await SqlDataStore.GetTideStations("","");
        }
        
        
        foreach (NoaaTideStations station in stations)
        {
            Mapsui.UI.Maui.Pin pin = new Pin(mapView)
            {
                Label = station.name ?? "",
                Position = new Position(station.lat, station.lng),
                Type = PinType.Pin,
                Scale = 1,
                Anchor = new Microsoft.Maui.Graphics.Point(0, 0),
                MaxVisible = ((double)App.AppSettings.WaypointZoomLevel).ToMapsuiResolution(),
                RotateWithMap = true,
                Color = Colors.Green,
                Tag = "TideStation"
            };
            pin.Callout.TitleFontSize = 12;
            pin.Callout.RotateWithMap = true;
            pin.Callout.IsClosableByClick = true;
            pin.Callout.Type = CalloutType.Detail;
            pin.Callout.Color = pin.Color;
            pin.Callout.SubtitleFontSize = pin.Callout.TitleFontSize;
            pin.Callout.SubtitleFontColor = Colors.Black;
            pin.Callout.SubtitleTextAlignment = TextAlignment.Center;

            // Two handlers are attached: this one hides the callout and the next one records the
            // station and closes the page.
            pin.Callout.CalloutClicked += (s, b) =>
            {
                var callout = s as Callout;

                if (callout != null)
                {
                    var pin = callout.Pin;
                    pin.HideCallout();
                }
                b.Handled = true;
            };
            pin.Callout.CalloutClicked += async (s, b) =>
            {
                try
                {
                    b.Handled = true;
                    // Captured per loop iteration, so each pin's callout records its own station.
                    TideStation = station;
                    await Shell.Current.GoToAsync("..");
                }
                catch (Exception)
                {
                }
            };
            if (!mapView.Pins.Contains(pin))
            {
                mapView.Pins.Add(pin);
                pin.ShowCallout();
            }
        }
    }

    async void LoadCenterandPins()
    {
        // Waits 200 ms before centering.
        await Task.Delay(200);
        var width = Application.Current.MainPage.Width;
        var height = Application.Current.MainPage.Height;
        if (vm.MapsuiPosition.HasValue)
        {
            MPoint worldPosition = new Mapsui.UI.Maui.Position(vm.MapsuiPosition.Value.Latitude, vm.MapsuiPosition.Value.Longitude).ToMapsui();
            // The second argument is a resolution in map units per pixel, so 300 zooms in closer
            // than the 800 used when there is no start position.
            mapView.Map.Navigator.CenterOnAndZoomTo(worldPosition, 300);
            LoadPins(vm.MapsuiPosition.Value);
        }
        else
        {
            // Fixed fallback centre used when the view model has no position; the same coordinate
            // is used for the location marker in LoadMap.
            MPoint worldPosition = new Mapsui.UI.Maui.Position(58.510203, -157.816413).ToMapsui();
            mapView.Map.Navigator.CenterOnAndZoomTo(worldPosition, 800);
            
           
        }
        mapView.Refresh();
    }
    public static IPersistentCache<byte[]> DefaultCache { get; set; }

    public async void LoadWMTS()
    {
        // Without internet the method returns and the map has no base layer, only any offline
        // overlays.
        if(!App.GlobalAWSService.InternetCheck()) { return; }
        using var httpClient = new HttpClient();
        // GeneralTimeout is taken as seconds (hours and minutes are 0).
        httpClient.Timeout = new TimeSpan(0, 0,App.ConstantsVar.GeneralTimeout);

        using (var stream = await httpClient.GetStreamAsync(App.ConstantsVar.MapboxURL + "/styles/v1/example-user/example-style/wmts?access_token=YOUR_MAPBOX_ACCESS_TOKEN"))
        {
            // Only the first tile source in the capabilities document is used.
            var wmtsTileSource = WmtsParser.Parse(stream, BoundingBoxAxisOrderInterpretation.Natural).First();
            if (DefaultCache != null)
            {
                // With a shared persistent cache set, downloaded tiles are stored and reused
                // through it.
                wmtsTileSource.PersistentCache = DefaultCache;
            }
            // This runs on a worker thread via Task.Run and can arrive after the offline overlays,
            // so the base map goes under them.
            mapView.Map.Layers.Insert(0, new Mapsui.Tiling.Layers.TileLayer(wmtsTileSource)
            {
                Name = wmtsTileSource.Name,
                Tag = "mapbox",
            });
        }
    }
    async void LoadMap()
    {
        // Started on a worker thread and not awaited, so the settings below apply while the base
        // layer is still downloading.
        _ = Task.Run(LoadWMTS);
        


        // Rotation is locked exactly when the setting forbids it, and the north button shows only
        // when rotation is allowed.
        mapView.RotationLock = !App.AppSettings.AllowMapRotation;
        mapView.IsNorthingButtonVisible = App.AppSettings.AllowMapRotation;
        mapView.UseDoubleTap=true;
        mapView.MapClicked += MapView_MapClicked;
        if (App.CurrentPosition != null)
        {
            mapView.MyLocationLayer.UpdateMyLocation(new Mapsui.UI.Maui.Position(App.CurrentPosition.Latitude, App.CurrentPosition.Longitude), false);
        }
        else
        {
            mapView.MyLocationLayer.UpdateMyLocation(new Mapsui.UI.Maui.Position(58.510203, -157.816413), false);
        }
        mapView.MyLocationEnabled=true;
        
      
    }
    /// <summary>
    /// Keeps a single location marker: any earlier one is removed before the new pin is added with
    /// its callout open.
    /// </summary>
    void LoadPins(Mapsui.UI.Maui.Position e)
    {
        RemoveLocationPins();
        Mapsui.UI.Maui.Pin pin = new Pin(mapView)
        {
            Label = "Location",
            Position = e,
            Address= e.ToString("P DD° MM.mmm'\n|P DDD° MM.mmm'|N|S|E|W"),
            MaxVisible = ((double)App.AppSettings.WaypointZoomLevel).ToMapsuiResolution(),
            Type = PinType.Pin,
            Transparency = .5f,
            RotateWithMap = true,
            Tag = "distancePoint"
        };
        pin.Callout.TitleFontSize = 13;
        // Unlike the tide and catch pins, this callout rotates with the map only when map rotation
        // is turned off.
        pin.Callout.RotateWithMap = !App.AppSettings.AllowMapRotation;
        pin.Callout.IsClosableByClick = true;
        pin.Callout.Type = CalloutType.Detail;
        pin.Callout.Color = pin.Color;
        pin.Callout.SubtitleFontSize = 12;
        pin.Callout.SubtitleFontColor = Colors.Black;
        pin.Callout.SubtitleTextAlignment = TextAlignment.Center;
        pin.Callout.CalloutClicked += (s, b) =>
        {
            var callout = s as Callout;
            var pin = callout.Pin;
            b.Handled = true;
            // Removing the marker and clearing pos means OnDisappearing sends no location.
            mapView.Pins.Remove(pin);
            pos = null;
        };
        mapView.Pins.Add(pin);
        pin.ShowCallout();
    }
    void RemoveLocationPins()
    {
        // Matches are collected first and removed afterwards, since removing from Pins inside the
        // foreach over it would break the enumeration.
        var removeList = new List<Pin>();
        foreach (var pin in mapView.Pins)
        {
            if(((string)pin.Tag)== "distancePoint")
            {
                removeList.Add(pin);
            }
        }

        foreach (var pin in removeList)
            mapView.Pins.Remove(pin);

    }

    private void MapView_MapClicked(object sender, MapClickedEventArgs e)
    {
        RemoveLocationPins();
            // Stores the tapped point as the result OnDisappearing will send.
            pos = e.Point;
            LoadPins(e.Point);
        e.Handled = true;
        
    }
    /// <summary>
    /// Matches on the layer's Name, not its Tag; overlays are named by their file name, so this
    /// tells whether that file is already on the map.
    /// </summary>
    bool CheckLayerhasTag(string name)
    {

        foreach (var layer in mapView.Map.Layers)
        {
            if (layer.Name != null && layer.Name == name)
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Returns the first layer whose Name matches, or null if none does.
    /// </summary>
    ILayer FindMapLayer(string name)
    {
        foreach (var layer in mapView.Map.Layers)
        {
            if (layer.Name != null && layer.Name == name)
            {
                return layer;
            }
        }
        return null;
    }
    private async void CheckforOverlays()
    {
        if (App.AppSettings.BetaOptions)
        {
            // With beta options on, a performance widget is added; touching it clears the samples
            // and redraws.
            if (mapView.Performance == null) mapView.Performance = new Performance(maxSamples: 10);
            var performanceWidget =
                new PerformanceWidget(mapView.Performance);
            performanceWidget.WidgetTouched += (sender, args) =>
            {
                mapView?.Performance.Clear();
                mapView?.RefreshGraphics();
                args.Handled = true;
            };

            mapView.Map.Widgets.Add(performanceWidget);

            mapView.Renderer.WidgetRenders[typeof(PerformanceWidget)] =
                new Mapsui.Rendering.Skia.SkiaWidgets.PerformanceWidgetRenderer(10, 10, 12, SKColors.Black, SKColors.White);

        }
        IEnumerable<MBTileMaps> model = await SqlDataStore.GetMapsAsync();
        string pathToNewFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrideZa");

        // Sorted by Priority from high to low, so with priorities 5, 2 and 9 the layers are
        // handled in the order 9, 5, 2 and the highest one is added to the layer list first.
        model = model.OrderByDescending(priority => priority.Priority, new SpecialComparer());
        // When a refresh is flagged, every overlay already on the map is removed so the loop below
        // adds it again with its current settings; the flag is then reset so this happens once.
        if (App.RefreshMapOverlays)
        {
            foreach (var map in model)
            {
                if (CheckLayerhasTag(map.FileName))
                {
                    var layerCheck = FindMapLayer(map.FileName);
                    mapView.Map.Layers.Remove(layerCheck);
                }


            }
            App.RefreshMapOverlays = false;
        }

        foreach (var map in model)
        {
            try
            {
                if (map.LoadOnMap)
                {
                    if (!CheckLayerhasTag(map.FileName))
                    {
                        // ToLower makes the extension check case-insensitive, so "Chart.MBTILES"
                        // is also accepted.
                        if (map.FileName.ToLower().Contains(".mbtiles"))
                        {

                            // Files are resolved inside the "BrideZa" folder under the documents
                            // folder, and the layer is named by the file name so later passes can
                            // find it.
                            mapView.Map.Layers.Add(CreateMbTilesLayer(Path.GetFullPath(Path.Combine(pathToNewFolder, map.FileName)), map.FileName, "CustomMap", map.MapOpacity));
                        }
                        else
                        {
                            await DisplayAlert("Unsupported", $"Custom map {map.Name} is unsupported.", "Ok");
                        }
                    }
                }
                else
                {
                    // Overlays switched off in the stored list are removed from the map if
                    // present.
                    if (CheckLayerhasTag(map.FileName))
                    {
                        var layerCheck = FindMapLayer(map.FileName);
                        mapView.Map.Layers.Remove(layerCheck);
                    }

                }
            }
            catch (Exception)
            {
                // A failing map is switched off and saved, so later passes skip it instead of
                // failing again.
                StopLoadingMap(map);
                await DisplayAlert("Error", "Could not load " + map.Name, "Ok");

            }
        }
    }
    void StopLoadingMap(MBTileMaps map)
    {
        map.LoadOnMap = false;
        SqlDataStore.UpdateMap(map);
    }
    /// <summary>
    /// Comparing the values as decimals gives the same order as comparing the ints directly.
    /// </summary>
    public class SpecialComparer : IComparer<int>
    {
        public int Compare(int d1, int d2)
        {
            return ((decimal)d1).CompareTo(d2);
        }

    }

    public static TileLayer CreateMbTilesLayer(string path, string name, string tag = "CustomMap", double opacity = 100)
    {
        // The layer reads tiles from the MBTiles file through a SQLite connection to the given
        // path.
        var tileLayer = new TileLayer(new MbTilesTileSource(new SQLite.SQLiteConnectionString(path, true)))
        { Name = name, Tag = tag, Opacity = opacity };
        return tileLayer;
    }

    /// <summary>
    /// Loads the track by its id and draws it as a red polyline through its track points in stored
    /// order, after removing the first drawable labelled "CurrentTrackLine"; nothing is drawn when
    /// the track is not found.
    /// </summary>
    private async void DisplayTrackLine(string trackGUID)
    {
        var track = await SqlDataStore.FindTrackline(trackGUID);
        if (track != null)
        {
            try
            {
                // Drawables is locked so the remove and add happen as one step relative to other
                // code locking the same collection.
                lock (mapView.Drawables)
                {
                    IEnumerable<Mapsui.UI.Objects.Drawable> items = mapView.Drawables.Where(a => a.Label.Equals("CurrentTrackLine"));
                    mapView.Drawables.Remove(items.FirstOrDefault());
                    Mapsui.UI.Objects.Drawable d = new Polyline
                    {
                        StrokeWidth = 4,
                        StrokeColor = Colors.Red,
                        IsClickable = true,
                        Label = track.Name,
                        Tag = "TrackLine"
                    };

                    var p = d as Polyline;
                    if (p != null)
                    {
                        foreach (var point in track.TrackPoint)
                        {
                            p.Positions.Add(new Mapsui.UI.Maui.Position(point.Lat, point.Lng));
                        }
                    }

                    mapView.Drawables.Add(d);
                }
            }
            catch (Exception)
            {
                //no mapDrawables
            }
        }
    }
    /// <summary>
    /// Adds a green pin for each catch with a position, its callout showing the quantity and
    /// description on two lines.
    /// </summary>
    private async void LoadCatches(List<Catch> catches)
    {
        foreach (var catch1 in catches)
        {
            // A catch is skipped if either coordinate is 0, so Lat 0 with Lng 10 gets no pin.
            if (catch1.Lat != 0 && catch1.Lng != 0)
            {
                Mapsui.UI.Maui.Pin pin = new Pin(mapView)
                {
                    Label = catch1.Name ?? "",
                    Position = new Position(catch1.Lat, catch1.Lng),
                    Address = $"Quantity: {catch1.Count}\n{catch1.Description}",
                    Type = PinType.Pin,
                    Scale = 1,
                    Anchor = new Microsoft.Maui.Graphics.Point(0, 0),
                    RotateWithMap = true,
                    Color = Colors.Green,
                    Tag = "TideStation"
                };
                pin.Callout.TitleFontSize = 12;
                pin.Callout.RotateWithMap = true;
                pin.Callout.IsClosableByClick = true;
                pin.Callout.Type = CalloutType.Detail;
                pin.Callout.Color = pin.Color;
                pin.Callout.SubtitleFontSize = pin.Callout.TitleFontSize;
                pin.Callout.SubtitleFontColor = Colors.Black;
                pin.Callout.SubtitleTextAlignment = TextAlignment.Center;
                if (!mapView.Pins.Contains(pin))
                {
                    mapView.Pins.Add(pin);
                    pin.ShowCallout();
                }
            }
        }
    }
}
