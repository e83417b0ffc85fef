/*
 * Drives a running instance of the app through the shared fixture's phone and checks the
 * Navigation tab's map jobs end to end. Position fixes, AIS and chat messages, NMEA sentences and
 * button clicks go in, and the map's pins, drawables, labels and the SQLite database are checked.
 * UI work is marshalled with app.Phone.Loop.Run, and asynchronous effects are awaited by polling
 * with Until. The tests share one app, database and static App state with the rest of the "app"
 * collection, which xUnit runs one test at a time. Because of that, many tests put switches,
 * settings, positions and handlers back in finally blocks.
 */
using System.Reflection;
using System.Text.Json;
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
public partial class NavigationJobsTests(AppFixture app)
{
    /// <summary>
    /// Walks the shell's first item, section and content to the map page, on the UI loop.
    /// GetOrCreateContent builds the page on first use, so a bare `_ = Map` is enough to bring the
    /// page into being.
    /// </summary>
    MapPage Map => app.Phone.Loop.Run(() => (MapPage)((IShellContentController)((AppShell)app.Phone.Window.Page).Items[0].Items[0].Items[0]).GetOrCreateContent());

    /// <summary>
    /// Looks up a named element of the map page on the UI loop. Map's own Loop.Run call is nested
    /// inside this one.
    /// </summary>
    T Find<T>(string name) where T : Element => app.Phone.Loop.Run(() => Map.FindByName<T>(name));

    /// <summary>
    /// Polls done every 100 ms until it returns true or the deadline passes. It checks once more
    /// after the deadline, so a condition that became true during the last sleep still counts. It
    /// returns false on timeout, so most callers wrap it in Assert.True. Where the result is
    /// ignored, it is only a best-effort wait.
    /// </summary>
    static bool Until(Func<bool> done, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
            if (done()) return true;
        return done();
    }

    [Fact]
    public void Own_position_fix_moves_the_boat_and_shows_speed()
    {
        // Touching Map builds the page, which starts the GPS listening awaited below.
        _ = Map;
        // The fix is pushed only once the page listens in the foreground, with up to 30 s allowed
        // for startup.
        Assert.True(Until(() => app.Phone.Gps.IsListeningForeground, 30));
        // Location.Speed is in metres per second: 5 m/s × 1.94384 = 9.7192, shown as "9.72" knots
        // below.
        app.Phone.Gps.Push(new Location(47.61, -122.35) { Speed = 5, Course = 90, Accuracy = 5, Timestamp = DateTimeOffset.Now });
        // App.CurrentPosition is static and shared by every test, which is why later tests reset
        // it to (10, 10).
        Assert.True(Until(() => App.CurrentPosition.Latitude == 47.61));
        Assert.True(Until(() => app.Phone.Loop.Run(() => Find<Label>("speed").Text) == "9.72\nknts"));
        // The same fix also moves Mapsui's own location marker.
        Assert.Equal(47.61, Find<ChartMapView>("mapView").MyLocationLayer.MyLocation.Latitude);
        for (var i = 1; i <= 5; i++) // due east: the heading runs from the older fixes' average to the newer ones' (Average Position Count 5)
            app.Phone.Gps.Push(new Location(47.61, -122.35 + i * 0.0001) { Speed = 6, Course = 90, Accuracy = 5, Timestamp = DateTimeOffset.Now });
        // Fixes that step only in longitude give a heading of due east, and it must come within
        // one degree of 90.
        Assert.True(Until(() => Math.Abs(App.Heading - 90) < 1), $"heading {App.Heading}");
    }

    [Fact]
    public void Map_tap_drops_a_distance_pin_that_its_callout_removes()
    {
        var map = Find<ChartMapView>("mapView");
        // The distance pin measures from this position. Half a degree of latitude north is about
        // 30 nm, shown as "Distance 30.02nm".
        App.CurrentPosition = new Location(47.0, -122.0);
        app.Phone.Loop.Run(() => map.RaiseMapClicked(new Position(47.5, -122.0)));
        // Single also proves the tap dropped exactly one distance pin.
        var pin = app.Phone.Loop.Run(() => map.Pins.Single(p => (p.Tag as string) == "distancePoint"));
        Assert.Equal("Distance 30.02nm", pin.Label);
        // Clicking the pin's callout must take the pin off the map.
        app.Phone.Loop.Run(() => pin.Callout.RaiseCalloutClicked());
        Assert.DoesNotContain(pin, map.Pins);
    }

    [Fact]
    public void Long_press_new_waypoint_is_named_and_saved()
    {
        var map = Find<ChartMapView>("mapView");
        // Answers are consumed in order. The first picks "New Waypoint" from the long-press menu,
        // and the second is typed as its name.
        app.Phone.Answers.Enqueue("New Waypoint");
        app.Phone.Answers.Enqueue("navjobs-wp");
        app.Phone.Loop.Run(() => map.RaiseMapLongClicked(new Position(48.1, -123.1)));
        // The save runs asynchronously, so the UI loop must go idle before the database is read.
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(10));
        // Reads the app's database file directly with a separate connection rather than through
        // the datastore service.
        using var db = new SQLite.SQLiteConnection(Path.Combine(app.Home, "MySQLite.db3"));
        Assert.Single(db.Table<Waypoint>().Where(w => w.Name == "navjobs-wp"));
    }

    [Fact]
    public void Boundary_is_listed_edited_drawn_measured_and_rings_the_alarm()
    {
        // Uses the app's own datastore from its DI container, so the boundary lands where the
        // pages read it.
        var store = app.Phone.MauiApp.Services.GetRequiredService<ISQLiteDatastore>();
        // Two points on latitude 47, a 0.1° east–west line through -122.0, where the boat is later
        // placed.
        var line = new Boundaries { Name = "navjobs-line", GUID = Guid.NewGuid().ToString(), LoadOnMap = true,
            Points = [new() { Lat = "47.0;", Lng = "-122.05" }, new() { Lat = "47.0;", Lng = "-121.95" }] };
        store.AddBoundary(line).GetAwaiter().GetResult();
        var shell = (AppShell)app.Phone.Window.Page;
        // GoToAsync returns a Task, which is waited for off the loop after Run hands it back.
        app.Phone.Loop.Run(() => shell.GoToAsync("BoundaryListPage")).GetAwaiter().GetResult();
        var list = Assert.IsType<BoundaryListPage>(app.Phone.Loop.Run(() => shell.CurrentPage));
        // The list page loads its boundaries asynchronously, so the test polls for the new row.
        Assert.True(Until(() => app.Phone.Loop.Run(() => ((BoundaryList)list.BindingContext).Boundaries.Any(b => b.Name == "navjobs-line"))));
        // a tap opens it in EditBoundaryPage; Add Point, its position typed, is saved on leaving
        var listed = app.Phone.Loop.Run(() => ((BoundaryList)list.BindingContext).Boundaries.Single(b => b.Name == "navjobs-line"));
        // Calls the page's private tap handler through reflection, passing the listed boundary as
        // the gesture parameter, as the item template's tap would.
        app.Phone.Loop.Run(() => typeof(BoundaryListPage).GetMethod("Boundary_Tapped", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, [null, new TappedEventArgs(listed)]));
        Assert.True(Until(() => app.Phone.Loop.Run(() => shell.CurrentPage is EditBoundaryPage)));
        var edit = (EditBoundaryPage)app.Phone.Loop.Run(() => shell.CurrentPage);
        // Adds an empty point, which the next line fills in through the view model's points list.
        Click(edit, "Add Point");
        app.Phone.Loop.Run(() => { var added = ((EditBoundaryViewModel)edit.BindingContext).points.Last(); (added.Lat, added.Lng) = ("47.0;", "-121.90"); });
        // Leaving the edit page is what saves the boundary, so the test waits until three points
        // are stored.
        app.Phone.Loop.Run(() => shell.GoToAsync("..")).GetAwaiter().GetResult();
        Assert.True(Until(() => store.FindBoundary(line.GUID).GetAwaiter().GetResult().Points.Count == 3));
        // A second ".." leaves the list and returns to the map.
        app.Phone.Loop.Run(() => shell.GoToAsync("..")).GetAwaiter().GetResult();

        var vm = app.Phone.Loop.Run(() => (MapViewModel)Map.BindingContext);
        // Keeps the current settings object so the reload on appearing can be detected as a new
        // reference.
        var loaded = vm.settings;
        Until(() => vm.settings != loaded); // the map reloads its settings on appearing
        (vm.settings.AudioAlarm, vm.settings.LineAlarm) = (true, false); // Settings' switches, as the map holds them
        var alarms = new List<string>();
        // The earlier hook is kept so every message is still forwarded and the hook can be
        // restored in finally.
        var log = app.Phone.Log; // the alarm's one-button alert is shown through the log
        // The list is locked because both the log hook and the test thread touch it.
        app.Phone.Log = t => { if (t.Contains("BOUNDARY ALARM")) lock (alarms) alarms.Add(t); log?.Invoke(t); };
        try
        {
            // The boundary display switch is the one in grid row 2. Toggling it twice ends in its
            // original state but makes the map redraw its boundaries with the newly enabled line.
            var display = app.Phone.Loop.Run(() => Map.GetVisualTreeDescendants().OfType<Switch>().Single(s => Grid.GetRow(s) == 2));
            app.Phone.Loop.Run(() => { display.IsToggled = !display.IsToggled; display.IsToggled = !display.IsToggled; });
            Assert.True(Until(() => app.Phone.Loop.Run(() => Find<ChartMapView>("mapView").Drawables.Any(d => d.Label == "navjobs-line"))));
            CrossSimpleAudioPlayer.Current.Loop = false; // an earlier alarm may have left the player looping
            // The boat is put 0.0005° north of the line, which is 0.0005 × 60 = 0.03 nm.
            App.CurrentPosition = new Location(47.0005, -122.0);
            Assert.True(Until(() => app.Phone.Loop.Run(() => Find<Label>("boundary_distance").Text) != "--")); // the bar's distance
            // Gives the distance check time to fire if it wrongly ignored the off switch.
            Thread.Sleep(1000);
            Assert.Empty(alarms); // Line Alarm off: no alarm
            // With the boat 0.03 nm away, switching the line alarm on should trigger it.
            vm.settings.LineAlarm = true;
            // the alarm sounds once and switches the line alarm off
            Assert.True(Until(() => CrossSimpleAudioPlayer.Current.Loop && !vm.settings.LineAlarm));
            // The second wait shows that the alarm fired only once after switching itself off.
            Thread.Sleep(1000);
            Assert.Single(alarms);
            // The bar's distance to lines is the 0.03 nm worked out from the 0.0005° offset above.
            Assert.Equal("0.03", vm.inlandSlider.DistToLines);
        }
        finally
        {
            // Undoes everything the test changed: the log hook, the boundary's map flag (saved and
            // redrawn by a double toggle), the boat's position and the audio setting. The sleep
            // then lets pending checks settle.
            app.Phone.Log = log;
            line.LoadOnMap = false;
            store.UpdateBoundary(line).GetAwaiter().GetResult();
            app.Phone.Loop.Run(() => { var d = Map.GetVisualTreeDescendants().OfType<Switch>().Single(s => Grid.GetRow(s) == 2); d.IsToggled = !d.IsToggled; d.IsToggled = !d.IsToggled; });
            App.CurrentPosition = new Location(10, 10);
            vm.settings.AudioAlarm = false;
            Thread.Sleep(1000);
        }
    }

    /// <summary>
    /// Builds an AIS update as it arrives from the local network. UpdatedTime holds UTC ticks
    /// minutesOld minutes back, and only the MMSI and latitude vary between targets.
    /// </summary>
    static LocationMsgReceivedEventHandler Ais(string mmsi, double lat, int minutesOld = 0) => new(new LocationResponseMessage
    {
        LocationType = "AIS_Update", MMSI = mmsi, Vessel = "V" + mmsi,
        LocationMessageInfo = new() { Lat = $"{lat}", Lng = "-124.5", Spd = "7", Hdg = "90", UpdatedTime = $"{DateTime.UtcNow.AddMinutes(-minutesOld).Ticks}" },
    });

    [Fact]
    public void Ais_targets_older_than_an_hour_are_ignored_and_stale_ones_age_out_at_the_minute_check()
    {
        var map = Find<ChartMapView>("mapView");
        // AIS pins are recognised by a tag that starts with "MMSI:" followed by the number.
        bool Shown(string mmsi) => app.Phone.Loop.Run(() => map.Pins.Any(p => (p.Tag as string)?.StartsWith("MMSI:" + mmsi) == true));
        // Three targets are sent: 20 minutes old, current, and two hours old.
        App.AISLocalMessageHandler?.Invoke(null, Ais("366000333", 46.3, 20));
        App.AISLocalMessageHandler?.Invoke(null, Ais("366000444", 46.4));
        App.AISLocalMessageHandler?.Invoke(null, Ais("366000555", 46.5, 120));
        Assert.True(Until(() => Shown("366000333") && Shown("366000444")));
        // The two-hour-old target is never pinned at all.
        Assert.False(Shown("366000555"));
        // The age check removes the 20-minute-old target but keeps the current one, so it can take
        // up to 65 s.
        Assert.True(Until(() => !Shown("366000333"), 65)); // the map's AIS age timer ticks once a minute
        Assert.True(Shown("366000444"));
    }

    [Fact]
    public void Ais_filter_by_mmsi_decides_which_targets_show()
    {
        var shell = (AppShell)app.Phone.Window.Page;
        var map = Find<ChartMapView>("mapView");
        // Opens the filter modal from the map's button and waits up to 5 s for it to become the
        // shell's current page.
        AISFilterModal Open()
        {
            app.Phone.Loop.Run(() => ((IButtonController)Map.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "AIS Filter")).SendClicked());
            Until(() => app.Phone.Loop.Run(() => shell.CurrentPage is AISFilterModal), 5);
            return Assert.IsType<AISFilterModal>(app.Phone.Loop.Run(() => shell.CurrentPage));
        }
        var filter = Open();
        app.Phone.Loop.Run(() =>
        {
            // Adding an MMSI restricts the map to the allowed targets.
            filter.FindByName<Entry>("NewMMSIEntry").Text = "366000111";
            ((IButtonController)filter.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Add")).SendClicked();
        });
        app.Phone.Loop.Run(() => shell.Navigation.PopAsync()).GetAwaiter().GetResult();
        var vm = app.Phone.Loop.Run(() => (MapViewModel)Map.BindingContext);
        var settings = vm.settings;
        // Leaving and returning makes the map reload the filter from the saved settings.
        Reappear();
        Assert.True(Until(() => vm.settings != settings)); // the map reloads its settings from the row 2 s after it appears
        try
        {
            App.AISLocalMessageHandler?.Invoke(null, Ais("366000111", 46.1));
            App.AISLocalMessageHandler?.Invoke(null, Ais("366000222", 46.2));
            // The allowed target is pinned at its own latitude.
            Assert.True(Until(() => app.Phone.Loop.Run(() => map.Pins.Any(p => (p.Tag as string)?.StartsWith("MMSI:366000111") == true && p.Position.Latitude == 46.1))));
            // The target not on the list gets no pin, although it is still recorded as seen.
            Assert.False(app.Phone.Loop.Run(() => map.Pins.Any(p => (p.Tag as string)?.StartsWith("MMSI:366000222") == true)));
            Assert.Contains(App.SeenAISTargets, t => t.MMSI == "366000222"); // seen, for the filter's list
        }
        finally
        {
            // "Yes" confirms the clear prompt, so later tests see every target again.
            app.Phone.Answers.Enqueue("Yes");
            Click(Open(), "Clear All Allowed Targets");
            app.Phone.Loop.Run(() => shell.Navigation.PopAsync()).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Finds the first button with that text anywhere under the page and raises its click on the UI
    /// loop.
    /// </summary>
    void Click(Page page, string text)
        => app.Phone.Loop.Run(() => ((IButtonController)page.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == text)).SendClicked());

    [Fact]
    public void Track_lines_are_listed_and_exported_to_share()
    {
        var store = app.Phone.MauiApp.Services.GetRequiredService<ISQLiteDatastore>();
        var track = new TrackLines { Name = "navjobs-track" };
        foreach (var lat in new[] { 46.71, 46.72, 46.73 }) // its points, as the Track lines switch stores them and Save Track keeps them
        {
            track.TrackPoint.Add(new TrackPoint { TrackGUID = track.GUID, Lat = lat, Lng = -158.1 });
            // Each point carries the track's GUID and is stored before the line itself.
            store.AddTrackPoint(track.TrackPoint[^1]).GetAwaiter().GetResult();
        }
        store.AddTrackLine(track).GetAwaiter().GetResult();
        // Load Track fills the track list view from the datastore and shows it.
        Click(Map, "Load Track");
        Assert.True(Until(() => app.Phone.Loop.Run(() => Find<CollectionView>("TrackLineList").ItemsSource is IEnumerable<TrackLines> l && l.Any(t => t.GUID == track.GUID))));
        Assert.True(Find<ContentView>("TrackLineView").IsVisible);
        // a tap on the listed track loads it: its points are the map's current track line
        var listed = app.Phone.Loop.Run(() => ((IEnumerable<TrackLines>)Find<CollectionView>("TrackLineList").ItemsSource).Single(t => t.GUID == track.GUID));
        // Invokes the page's private tap handler with the listed track, as its item template
        // would.
        app.Phone.Loop.Run(() => typeof(MapPage).GetMethod("TrackLine_tapped", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Map, [null, new TappedEventArgs(listed)]));
        // The loaded points must become the single CurrentTrackLine polyline, in their stored
        // order.
        Assert.True(Until(() => app.Phone.Loop.Run(() => Find<ChartMapView>("mapView").Drawables.OfType<Polyline>().SingleOrDefault(d => d.Label == "CurrentTrackLine")?.Positions.Select(p => p.Latitude).SequenceEqual([46.71, 46.72, 46.73]) == true)));

        // Counts the app's open requests beforehand, so the export's request is the first new
        // entry.
        var shared = app.Phone.Opened.Count;
        Click(Map, "Export Track");
        Assert.True(Until(() => app.Phone.Opened.Count > shared));
        // Drops the "share file " prefix to leave the path, for example "share file /tmp/t.json"
        // gives "/tmp/t.json".
        var file = app.Phone.Opened[shared]["share file ".Length..];
        Assert.EndsWith(".json", file);
        // The export is GeoJSON, which has FeatureCollection as its top-level type.
        Assert.Contains("\"FeatureCollection\"", File.ReadAllText(file));
        // Clears the loaded track so it does not carry into other tests.
        Click(Map, "Reset Track");
    }

    [Fact]
    public void Nmea_source_moves_the_boat_and_gives_course_speed_and_depth()
    {
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint below.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        using var stop = new CancellationTokenSource();
        _ = NmeaDevice.NmeaServer.Serve(listener, ["$GPVTG,045.0,T,026.0,M,005.5,N,010.2,K,A*25", "$GPGLL,5848.0000,N,15839.0000,W,120000.00,A,A*7F",
            "$SDDBS,78.7,f,24.0,M,13.1,F*3C", "!AIVDM,1,1,,A,15N60H@00ODaw:0Qaob4d3ht0000,0*37"], 100, stop.Token); // DBS: the package decodes no DBT
        var store = app.Phone.MauiApp.Services.GetRequiredService<ISQLiteDatastore>();
        // Both the app's settings and the map's settings object are set, since they may be
        // separate objects, and then the app's settings are saved.
        void Set(bool on, string host, int port, double offset) // Settings' switches and entries, saved as Settings saves them
        {
            foreach (var settings in new[] { App.AppSettings, ((MapViewModel)Map.BindingContext).settings })
                (settings.EnableUseNMEALocation, settings.NMEAServerHost, settings.NMEAServerPort, settings.DepthSounderOffset) = (on, host, port, offset);
            store.UpdateSetting(App.AppSettings).GetAwaiter().GetResult();
        }
        Set(true, "127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port, -1.5);
        // Runs the connect off the test thread without awaiting it, so the test goes straight to
        // polling.
        _ = Task.Run(() => App.ILocalNetworkServices.ConnectToNMEAServer(App.AppSettings.NMEAServerHost, App.AppSettings.NMEAServerPort, false)); // as Settings' Connect does
        try
        {
            // Allows 20 s for the connection and the first sentences. Speed is the VTG knots value
            // unchanged.
            Assert.True(Until(() => Math.Abs(App.CurrentPosition.Latitude - 58.8) < 1e-6 && App.CurrentPosition.Speed == 5.5, 20));
            Assert.Equal(-158.65, App.CurrentPosition.Longitude, 6);
            // The course is the magnetic 26 from VTG, not the true 45.
            Assert.Equal(26, App.CurrentPosition.Course);
            // 24.0 m is 78.74 ft, and the -1.5 offset gives 77.24 ft.
            Assert.True(Until(() => app.Phone.Loop.Run(() => Find<Label>("depthLabel").Text) == "77.24 ft"));
            Assert.Equal(58.8, Find<ChartMapView>("mapView").MyLocationLayer.MyLocation.Latitude, 6);
            Assert.True(Until(() => app.Phone.Loop.Run(() => Find<ChartMapView>("mapView").Pins.Any(p => (p.Tag as string)?.StartsWith("MMSI:367100001") == true && Math.Abs(p.Position.Latitude - 58.815) < 1e-4)))); // AIVDM, decoded on the phone
        }
        finally
        {
            // Switches NMEA off in settings, then stops the client before cancelling the server
            // and closing the listener.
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
        // Waits for the welcome popup among the shell's logical children and keeps it for the
        // checks below.
        Assert.True(Until(() => (popup = app.Phone.Loop.Run(() => shell.LogicalChildren.OfType<WelcomePopup>().LastOrDefault())) != null));
        Reappear(); // back on the map, still unpaid: the popup shown stays the only one
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(10));
        // Assert.Same shows that reappearing did not open a second popup.
        Assert.Same(popup, app.Phone.Loop.Run(() => shell.LogicalChildren.OfType<WelcomePopup>().Single()));
        foreach (var button in new[] { "Purchase Subscription", "Restore Purchase" })
        {
            // Each button is clicked in turn, and the popup must stay open with the subscription
            // still invalid and unpurchased.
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
        // The NOAA chart layer can take up to 20 s to appear.
        Assert.True(Until(() => Basemap(l => l.Name == "NOAACharts"), 20));
        app.Phone.Loop.Run(() => picker.SelectedItem = "Streets");
        // Switching back to Streets must replace the chart layer rather than add a second base
        // map.
        Assert.True(Until(() => Basemap(l => l.Name != "NOAACharts")));
    }

    List<TrackPoint> StoredPoints(double lat)
    {
        using var db = new SQLite.SQLiteConnection(Path.Combine(app.Home, "MySQLite.db3"));
        return db.Table<TrackPoint>().Where(p => p.Lat == lat).ToList();
    }

    /// <summary>Runs use with the map's "Track lines" switch on (the first point is saved at once), then switches
    /// it off and resets the track.</summary>
    void Tracking(Action use)
    {
        var vm = app.Phone.Loop.Run(() => (MapViewModel)Map.BindingContext);
        // The track lines switch is the one in grid row 2... no: it is looked up afresh in grid
        // row 7 each time, because the tree may be rebuilt between calls.
        Switch Switch() => Map.GetVisualTreeDescendants().OfType<Switch>().Single(s => Grid.GetRow(s) == 7);
        vm.settings.TrackLineInterval = 1; // Settings' "Track line interval", so the monitor ends soon after the switch goes off
        try
        {
            app.Phone.Loop.Run(() => Switch().IsToggled = true);
            use();
        }
        finally
        {
            app.Phone.Loop.Run(() => Switch().IsToggled = false);
            Thread.Sleep(1500); // the monitor's last wait ends and it stops
            // Puts back the interval of 30 that the other tests expect.
            vm.settings.TrackLineInterval = 30;
            Click(Map, "Reset Track");
            // Moves the boat away so later tests do not start at this track's positions.
            App.CurrentPosition = new Location(10, 10);
        }
    }

    [Fact]
    public void Track_lines_switch_saves_the_boats_positions_as_it_moves_and_save_track_keeps_them()
    {
        var store = app.Phone.MauiApp.Services.GetRequiredService<ISQLiteDatastore>();
        // Six hex characters of a GUID keep the name unique across runs against the same database.
        var name = "navjobs-saved-" + Guid.NewGuid().ToString("N")[..6];
        App.CurrentPosition = new Location(47.2345, -122.3);
        Tracking(() =>
        {
            // The first point is saved as soon as the switch goes on.
            Assert.True(Until(() => StoredPoints(47.2345).Count > 0));
            App.CurrentPosition = new Location(47.2355, -122.3); // the boat moves: its next point is kept beside the first
            Assert.True(Until(() => StoredPoints(47.2355).Count > 0));
            Assert.NotEmpty(StoredPoints(47.2345));
            // The name answers the prompt that Save Track shows.
            app.Phone.Answers.Enqueue(name);
            Click(Map, "Save Track");
            TrackLines saved = null;
            Assert.True(Until(() => (saved = store.GetTrackLines().GetAwaiter().GetResult().FirstOrDefault(t => t.Name == name)) != null));
            // The saved track takes the GUID the live points were stored under, so Save Track
            // keeps those points rather than copying them.
            Assert.Equal(StoredPoints(47.2345)[0].TrackGUID, saved.GUID);
            Assert.Contains(saved.TrackPoint, p => p.Lat == 47.2345 && p.Lng == -122.3);
        });
    }

    [Fact]
    public void Chat_message_from_another_user_adds_a_notification_that_opens_the_tools_tab()
    {
        var vm = app.Phone.Loop.Run(() => (MapViewModel)Map.BindingContext);
        var shell = (AppShell)app.Phone.Window.Page;
        // Unique text lets the notification be found by its message.
        var text = "navjobs-" + Guid.NewGuid().ToString("N")[..6];
        FromSocket(new ChatMessage { User = "another-user", Vessel = "Petrel", MessageString = text, GroupGUID = Guid.NewGuid().ToString() });
        Notification note = null;
        // Notifications show as the vessel name, a colon and the text.
        Assert.True(Until(() => (note = app.Phone.Loop.Run(() => vm.NotificationList.FirstOrDefault(n => n.Message == "Petrel: " + text))) != null));
        var settings = vm.settings;
        try
        {
            // the tap on the notification: its template's TapGestureRecognizer, bound to the notification
            var selected = app.Phone.Loop.Run(() =>
            {
                // Builds a card from the notification list's item template, binds it to the
                // notification, and fires its tap recogniser's internal SendTapped through
                // reflection.
                var list = Map.GetVisualTreeDescendants().OfType<CollectionView>().Single(c => c.ItemsSource == vm.NotificationList);
                var card = (View)list.ItemTemplate.CreateContent();
                card.BindingContext = note;
                var tap = card.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tap, [card, null]);
                // The tap records the notification as the app's selected one.
                return App.SelectedNotification;
            });
            Assert.Same(note, selected);
            // The tapped notification is removed from the list.
            Assert.DoesNotContain(note, app.Phone.Loop.Run(() => vm.NotificationList.ToList()));
            Assert.True(Until(() => app.Phone.Loop.Run(() => shell.CurrentPage) is AccountTooling));
        }
        finally
        {
            // Returns to the map, waits for its settings reload, and clears any notifications left
            // over.
            app.Phone.Loop.Run(() => shell.ChangeTab("NavTab"));
            Assert.True(Until(() => app.Phone.Loop.Run(() => shell.CurrentPage) is MapPage));
            Until(() => vm.settings != settings); // the map reloads its settings on appearing
            app.Phone.Loop.Run(() => vm.NotificationList.Clear());
        }
    }

    /// <summary>A message arriving on the sharing websocket, handed to the app's receive handling.</summary>
    static void FromSocket(object message)
    {
        // Reads LocationSharing's private _webService field and calls its private
        // ProcessReceivedMessage with the message as System.Text.Json text, as if it had come in
        // on the socket.
        var socket = typeof(LocationToolsClass).GetField("_webService", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App.LocationSharing);
        socket.GetType().GetMethod("ProcessReceivedMessage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(socket, [JsonSerializer.Serialize(message)]);
    }

    /// <summary>
    /// Builds a shared-position message for one group. UserGUID identifies the pin, and every
    /// message uses the vessel name "Petrel".
    /// </summary>
    static LocationResponseMessage Shared(string user, string group, double lat, DateTime updated) => new()
    {
        LocationType = "UserLocation", User = "mate", Vessel = "Petrel", UserGUID = user, GroupGUIDs = [group],
        LocationMessageInfo = new() { Lat = $"{lat}", Lng = "-124.4", Spd = "6", Hdg = "180", UpdatedTime = $"{updated.ToUniversalTime().Ticks}" },
    };

    /// <summary>Runs use with a displayed group in the datastore, then removes it and its members' pins.</summary>
    void WithGroup(Action<string, Func<string, List<Pin>>> use)
    {
        var store = app.Phone.MauiApp.Services.GetRequiredService<ISQLiteDatastore>();
        var map = Find<ChartMapView>("mapView");
        var group = new Group { GroupName = "navjobs-group" }; // shown on the map by default
        store.UpdateGroup(group).GetAwaiter().GetResult();
        // A member's pins are found by "UserShared:" followed by the user's GUID within the tag.
        List<Pin> Pins(string user) => app.Phone.Loop.Run(() => map.Pins.Where(p => (p.Tag as string)?.Contains("UserShared:" + user) == true).ToList());
        try { use(group.GUID, Pins); }
        finally
        {
            store.DeleteGroup(group);
            // Removes any pin whose tag still contains the group's GUID.
            app.Phone.Loop.Run(() => { foreach (var p in map.Pins.Where(p => (p.Tag as string)?.Contains(group.GUID) == true).ToList()) map.Pins.Remove(p); });
        }
    }

    [Fact]
    public void Group_members_shared_position_shows_as_a_labelled_pin_that_moves_with_the_next_message() => WithGroup((group, pins) =>
    {
        var user = Guid.NewGuid().ToString();
        FromSocket(Shared(user, group, 45.1, DateTime.UtcNow));
        // The list pattern [var p] requires exactly one pin, so the second message must move it
        // rather than add another.
        Assert.True(Until(() => pins(user) is [var p] && p.Position.Latitude == 45.1 && p.Label == "Petrel"));
        FromSocket(Shared(user, group, 45.2, DateTime.UtcNow));
        Assert.True(Until(() => pins(user) is [var p] && p.Position.Latitude == 45.2));
    });

    [Fact]
    public void Shared_boat_older_than_an_hour_is_dropped_by_the_age_check() => WithGroup((group, pins) =>
    {
        // sent is 3597 s ago, three seconds short of the hour.
        var (stale, fresh, sent) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), DateTime.UtcNow.AddSeconds(3 - 3600));
        FromSocket(Shared(stale, group, 44.1, sent)); // 3 s short of an hour old: still shown
        FromSocket(Shared(fresh, group, 44.2, DateTime.UtcNow));
        Assert.True(Until(() => pins(stale).Count == 1 && pins(fresh).Count == 1));
        // Waits about 4 s, within Until's default 10 s.
        Until(() => DateTime.UtcNow > sent.AddSeconds(3601)); // its hour is up
        // the once-a-minute age check, run now
        app.Phone.Loop.Run(() => typeof(MapPage).GetMethod("CheckForAnnotationObjects", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Map, []));
        Assert.True(Until(() => pins(stale).Count == 0));
        Assert.Single(pins(fresh));
    });

    [Fact]
    public void Follow_me_keeps_the_map_following_until_the_map_is_touched()
    {
        var map = Find<ChartMapView>("mapView");
        // Raises Mapsui's private TouchMove event through its backing field, as a finger drag on
        // the map would.
        void Touch() => app.Phone.Loop.Run(() =>
            ((EventHandler<Mapsui.UI.TouchedEventArgs>)typeof(MapView).GetField("TouchMove", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(map))
                .Invoke(map, new Mapsui.UI.TouchedEventArgs()));
        // a pan switches Mapsui's own follow off; following switches it back on
        bool Following()
        {
            // Clears Mapsui's follow flag, waits 700 ms and reports whether the app has switched
            // it back on.
            app.Phone.Loop.Run(() => map.MyLocationFollow = false);
            Thread.Sleep(700);
            return app.Phone.Loop.Run(() => map.MyLocationFollow);
        }
        Touch(); // not following, whatever the start left
        // The Follow button turns on the app's own following, which keeps re-enabling Mapsui's
        // flag.
        Click(Map, "Follow");
        try
        {
            Assert.True(Following());
            // A second check shows that following keeps working after being switched back on once.
            Assert.True(Following());
        }
        finally
        {
            // A touch stops following, and nothing sets the flag again afterwards.
            Touch();
        }
        Assert.False(Following());
    }
}
