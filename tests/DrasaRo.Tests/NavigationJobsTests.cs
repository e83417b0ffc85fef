using BrideZa;
using BrideZa.Models;
using BrideZa.Services;
using BrideZa.ViewModels;
using BrideZa.Views;
using BrideZa.Views.Modals;
using DrasaRo.Platform;
using Microsoft.Extensions.DependencyInjection;
using Plugin.SimpleAudioPlayer;
using Mapsui.UI.Maui;
using Microsoft.Maui.Devices.Sensors;

namespace DrasaRo.Tests;

[Collection("app")]
public class NavigationJobsTests(AppFixture app)
{
    MapPage Map => app.Phone.Loop.Run(() => (MapPage)((IShellContentController)((AppShell)app.Phone.Window.Page).Items[0].Items[0].Items[0]).GetOrCreateContent());

    T Find<T>(string name) where T : Element => app.Phone.Loop.Run(() => Map.FindByName<T>(name));

    static bool Until(Func<bool> done, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
            if (done()) return true;
        return done();
    }

    [Fact]
    public void Own_position_fix_moves_the_boat_and_shows_speed()
    {
        _ = Map;
        Assert.True(Until(() => app.Phone.Gps.IsListeningForeground, 30));
        app.Phone.Gps.Push(new Location(47.61, -122.35) { Speed = 5, Course = 90, Accuracy = 5, Timestamp = DateTimeOffset.Now });
        Assert.True(Until(() => App.CurrentPosition.Latitude == 47.61));
        Assert.True(Until(() => app.Phone.Loop.Run(() => Find<Label>("speed").Text) == "9.72\nknts"));
        Assert.Equal(47.61, Find<ChartMapView>("mapView").MyLocationLayer.MyLocation.Latitude);
    }

    [Fact]
    public void Map_tap_drops_a_distance_pin_that_its_callout_removes()
    {
        var map = Find<ChartMapView>("mapView");
        App.CurrentPosition = new Location(47.0, -122.0);
        app.Phone.Loop.Run(() => map.RaiseMapClicked(new Position(47.5, -122.0)));
        var pin = app.Phone.Loop.Run(() => map.Pins.Single(p => (p.Tag as string) == "distancePoint"));
        Assert.Equal("Distance 30.02nm", pin.Label);
        app.Phone.Loop.Run(() => pin.Callout.RaiseCalloutClicked());
        Assert.DoesNotContain(pin, map.Pins);
    }

    [Fact]
    public void Long_press_new_waypoint_is_named_and_saved()
    {
        var map = Find<ChartMapView>("mapView");
        app.Phone.Answers.Enqueue("New Waypoint");
        app.Phone.Answers.Enqueue("navjobs-wp");
        app.Phone.Loop.Run(() => map.RaiseMapLongClicked(new Position(48.1, -123.1)));
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(10));
        using var db = new SQLite.SQLiteConnection(Path.Combine(app.Home, "MySQLite.db3"));
        Assert.Single(db.Table<Waypoint>().Where(w => w.Name == "navjobs-wp"));
    }

    [Fact]
    public void Boundary_is_listed_drawn_measured_and_rings_the_alarm()
    {
        var store = app.Phone.MauiApp.Services.GetRequiredService<ISQLiteDatastore>();
        var line = new Boundaries { Name = "navjobs-line", GUID = Guid.NewGuid().ToString(), LoadOnMap = true,
            Points = [new() { Lat = "47.0;", Lng = "-122.05" }, new() { Lat = "47.0;", Lng = "-121.95" }] };
        store.AddBoundary(line).GetAwaiter().GetResult();
        var shell = (AppShell)app.Phone.Window.Page;
        app.Phone.Loop.Run(() => shell.GoToAsync("BoundaryListPage")).GetAwaiter().GetResult();
        var list = Assert.IsType<BoundaryListPage>(app.Phone.Loop.Run(() => shell.CurrentPage));
        Assert.True(Until(() => app.Phone.Loop.Run(() => ((BoundaryList)list.BindingContext).Boundaries.Any(b => b.Name == "navjobs-line"))));
        app.Phone.Loop.Run(() => shell.GoToAsync("..")).GetAwaiter().GetResult();

        var vm = app.Phone.Loop.Run(() => (MapViewModel)Map.BindingContext);
        vm.settings.AudioAlarm = vm.settings.LineAlarm = true; // Settings' switches, as the map holds them
        try
        {
            var display = app.Phone.Loop.Run(() => Map.GetVisualTreeDescendants().OfType<Switch>().Single(s => Grid.GetRow(s) == 2));
            app.Phone.Loop.Run(() => { display.IsToggled = !display.IsToggled; display.IsToggled = !display.IsToggled; });
            Assert.True(Until(() => app.Phone.Loop.Run(() => Find<ChartMapView>("mapView").Drawables.Any(d => d.Label == "navjobs-line"))));
            CrossSimpleAudioPlayer.Current.Loop = false; // an earlier alarm may have left the player looping
            App.CurrentPosition = new Location(47.0005, -122.0);
            // the alarm sounds and switches the line alarm off
            Assert.True(Until(() => CrossSimpleAudioPlayer.Current.Loop && !vm.settings.LineAlarm));
            Assert.Equal("0.03", vm.inlandSlider.DistToLines);
        }
        finally
        {
            line.LoadOnMap = false;
            store.UpdateBoundary(line).GetAwaiter().GetResult();
            app.Phone.Loop.Run(() => { var d = Map.GetVisualTreeDescendants().OfType<Switch>().Single(s => Grid.GetRow(s) == 2); d.IsToggled = !d.IsToggled; d.IsToggled = !d.IsToggled; });
            App.CurrentPosition = new Location(10, 10);
            vm.settings.AudioAlarm = false;
            Thread.Sleep(1000);
        }
    }

    static LocationMsgReceivedEventHandler Ais(string mmsi, double lat) => new(new LocationResponseMessage
    {
        LocationType = "AIS_Update", MMSI = mmsi, Vessel = "V" + mmsi,
        LocationMessageInfo = new() { Lat = $"{lat}", Lng = "-124.5", Spd = "7", Hdg = "90", UpdatedTime = $"{DateTime.UtcNow.Ticks}" },
    });

    [Fact]
    public void Ais_filter_by_mmsi_decides_which_targets_show()
    {
        var shell = (AppShell)app.Phone.Window.Page;
        var map = Find<ChartMapView>("mapView");
        app.Phone.Loop.Run(() => ((IButtonController)Map.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "AIS Filter")).SendClicked());
        Until(() => app.Phone.Loop.Run(() => shell.CurrentPage is AISFilterModal), 5);
        var filter = Assert.IsType<AISFilterModal>(app.Phone.Loop.Run(() => shell.CurrentPage));
        app.Phone.Loop.Run(() =>
        {
            filter.FindByName<Entry>("NewMMSIEntry").Text = "366000111";
            ((IButtonController)filter.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Add")).SendClicked();
        });
        app.Phone.Loop.Run(() => shell.Navigation.PopAsync()).GetAwaiter().GetResult();
        try
        {
            App.AISLocalMessageHandler?.Invoke(null, Ais("366000111", 46.1));
            App.AISLocalMessageHandler?.Invoke(null, Ais("366000222", 46.2));
            Assert.True(Until(() => app.Phone.Loop.Run(() => map.Pins.Any(p => (p.Tag as string)?.StartsWith("MMSI:366000111") == true && p.Position.Latitude == 46.1))));
            Assert.False(app.Phone.Loop.Run(() => map.Pins.Any(p => (p.Tag as string)?.StartsWith("MMSI:366000222") == true)));
            Assert.Contains(App.SeenAISTargets, t => t.MMSI == "366000222"); // seen, for the filter's list
        }
        finally
        {
            App.AppSettings.AllowedAISDestinations = [];
        }
    }

    void Click(Page page, string text)
        => app.Phone.Loop.Run(() => ((IButtonController)page.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == text)).SendClicked());

    [Fact]
    public void Track_lines_are_listed_and_exported_to_share()
    {
        var store = app.Phone.MauiApp.Services.GetRequiredService<ISQLiteDatastore>();
        store.AddTrackLine(new TrackLines { Name = "navjobs-track" }).GetAwaiter().GetResult();
        Click(Map, "Load Track");
        Assert.True(Until(() => app.Phone.Loop.Run(() => Find<CollectionView>("TrackLineList").ItemsSource is IEnumerable<TrackLines> l && l.Any(t => t.Name == "navjobs-track"))));
        Assert.True(Find<ContentView>("TrackLineView").IsVisible);
        app.Phone.Loop.Run(() => Find<ContentView>("TrackLineView").IsVisible = false);

        var shared = app.Phone.Opened.Count;
        Click(Map, "Export Track");
        Assert.True(Until(() => app.Phone.Opened.Count > shared));
        var file = app.Phone.Opened[shared]["share file ".Length..];
        Assert.EndsWith(".json", file);
        Assert.Contains("\"FeatureCollection\"", File.ReadAllText(file));
    }

    [Fact]
    public void Nmea_source_moves_the_boat_and_gives_course_speed_and_depth()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        using var stop = new CancellationTokenSource();
        _ = NmeaDevice.NmeaServer.Serve(listener, ["$GPVTG,045.0,T,026.0,M,005.5,N,010.2,K,A*25", "$GPGLL,5848.0000,N,15839.0000,W,120000.00,A,A*7F",
            "$SDDBS,78.7,f,24.0,M,13.1,F*3C"], 100, stop.Token); // DBS: the package decodes no DBT
        var store = app.Phone.MauiApp.Services.GetRequiredService<ISQLiteDatastore>();
        void Set(bool on, string host, int port, double offset) // Settings' switches and entries, saved as Settings saves them
        {
            foreach (var settings in new[] { App.AppSettings, ((MapViewModel)Map.BindingContext).settings })
                (settings.EnableUseNMEALocation, settings.NMEAServerHost, settings.NMEAServerPort, settings.DepthSounderOffset) = (on, host, port, offset);
            store.UpdateSetting(App.AppSettings).GetAwaiter().GetResult();
        }
        Set(true, "127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port, -1.5);
        _ = Task.Run(() => App.ILocalNetworkServices.ConnectToNMEAServer(App.AppSettings.NMEAServerHost, App.AppSettings.NMEAServerPort, false)); // as Settings' Connect does
        try
        {
            Assert.True(Until(() => Math.Abs(App.CurrentPosition.Latitude - 58.8) < 1e-6 && App.CurrentPosition.Speed == 5.5, 20));
            Assert.Equal(-158.65, App.CurrentPosition.Longitude, 6);
            Assert.Equal(26, App.CurrentPosition.Course);
            Assert.True(Until(() => app.Phone.Loop.Run(() => Find<Label>("depthLabel").Text) == "77.24 ft"));
            Assert.Equal(58.8, Find<ChartMapView>("mapView").MyLocationLayer.MyLocation.Latitude, 6);
        }
        finally
        {
            Set(false, "", 1456, 0);
            App.ILocalNetworkServices.StopNMEAClient();
            stop.Cancel();
            listener.Stop();
        }
    }

    [Fact]
    public void Welcome_popup_purchase_and_restore_reach_the_unpaid_store_and_stay_invalid()
    {
        var shell = (AppShell)app.Phone.Window.Page;
        WelcomePopup popup = null;
        Assert.True(Until(() => (popup = app.Phone.Loop.Run(() => shell.LogicalChildren.OfType<WelcomePopup>().LastOrDefault())) != null));
        foreach (var button in new[] { "Purchase Subscription", "Restore Purchase" })
        {
            app.Phone.Loop.Run(() => ((IButtonController)popup.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == button)).SendClicked());
            app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(10));
            Assert.False(App.AppSettings.IsSubValid);
            Assert.False(App.AppSettings.HasPurchasedSub);
            Assert.True(app.Phone.Loop.Run(() => shell.LogicalChildren.Contains(popup)));
        }
    }

    [Fact]
    public void Base_map_picker_puts_streets_or_the_chart_layer_on_the_map()
    {
        var map = Find<ChartMapView>("mapView");
        var picker = Find<Picker>("BasemapPicker");
        bool Basemap(Func<Mapsui.Layers.ILayer, bool> match)
            => app.Phone.Loop.Run(() => map.Map.Layers.Where(l => (l.Tag as string) == "Basemap").ToList()) is var l && l.Count == 1 && match(l[0]);
        app.Phone.Loop.Run(() => picker.SelectedItem = "NOAA");
        Assert.True(Until(() => Basemap(l => l.Name == "NOAACharts"), 20));
        app.Phone.Loop.Run(() => picker.SelectedItem = "Streets");
        Assert.True(Until(() => Basemap(l => l.Name != "NOAACharts")));
    }
}
