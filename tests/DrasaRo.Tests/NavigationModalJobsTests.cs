/*
 * Drives the app's map tab through its pages, modals and datastore, all inside the shared app
 * fixture. Page handlers, most of them private, are called by reflection on the phone's main loop.
 * The tests then check view models, the SQLite store and the server's recorded state. Helpers wrap
 * that loop: Call and Field reach into pages, Until polls on the loop, Soon polls off it, Map
 * resets to the map tab's root, and Back pops one level. Answers queued on app.Phone.Answers reply
 * to the app's dialogs in order, and GUID-suffixed names keep each test's rows apart in the shared
 * database.
 */
using System.Reflection;
using BrideZa;
using BrideZa.Models;
using BrideZa.Services;
using Microsoft.Extensions.DependencyInjection;
using BrideZa.ViewModels.ModalViewModels;
using BrideZa.Views;
using BrideZa.Views.Modals;

namespace DrasaRo.Tests;

/// <summary>
/// xUnit runs every class in the "app" collection one after another and gives them the same
/// AppFixture, so one app instance, database and server carry state from test to test.
/// </summary>
[Collection("app")]
public class NavigationModalJobsTests(AppFixture app)
{
    /// <summary>
    /// Bounds every idle wait and every poll; at 200 ms per try, Until and Soon each make roughly
    /// 150 attempts before giving up.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>Calls a page's own (private) handler on the main thread, then waits until the loop is idle.</summary>
    void Call(object target, string method, params object[] args)
    {
        // Both BindingFlags are needed so private handlers are found. The null-forgiving call
        // turns a misspelled handler name into a NullReferenceException instead of a silent no-op.
        app.Phone.Loop.Run(() => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, args));
        // Waits for the work the handler queued on the loop, such as a page push, to finish before
        // the caller reads Current; without it the old page could still be showing.
        app.Phone.Loop.WaitIdle(Wait);
    }

    /// <summary>
    /// Reads an instance field by name on the loop, for example a named CollectionView of a page; a
    /// wrong name throws on the null, and a wrong T throws InvalidCastException.
    /// </summary>
    T Field<T>(object target, string name) => app.Phone.Loop.Run(() =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target));

    /// <summary>
    /// Evaluates ok on the loop and sleeps between tries off it, so the loop keeps running; it
    /// returns false on timeout so the caller's Assert.True reports the failure.
    /// </summary>
    bool Until(Func<bool> ok)
    {
        for (var end = DateTime.UtcNow + Wait; DateTime.UtcNow < end; Thread.Sleep(200))
            if (app.Phone.Loop.Run(ok)) return true;
        return false;
    }

    /// <summary>Back on the map tab's root page, as a tap on the tab would leave it.</summary>
    MapPage Map()
    {
        // Selecting the tab alone can leave earlier pages stacked on it, hence the pop that
        // follows.
        app.Phone.Loop.Run(() => ((AppShell)Shell.Current).ChangeTab("NavTab"));
        app.Phone.Loop.WaitIdle(Wait);
        // PopToRootAsync(false) pops without animation; the returned Task is not awaited and
        // WaitIdle covers its completion.
        app.Phone.Loop.Run(() => Shell.Current.Navigation.PopToRootAsync(false));
        app.Phone.Loop.WaitIdle(Wait);
        // The cast throws if the tab's root is anything but a MapPage, which stops a test that
        // starts from the wrong place.
        return app.Phone.Loop.Run(() => (MapPage)Shell.Current.CurrentPage);
    }

    /// <summary>
    /// Read fresh on the loop at each access, so it follows every navigation rather than caching a
    /// page.
    /// </summary>
    Page Current => app.Phone.Loop.Run(() => Shell.Current.CurrentPage);

    void Back()
    {
        // ".." pops the top page or modal; the Task is left to the following WaitIdle.
        app.Phone.Loop.Run(() => Shell.Current.GoToAsync(".."));
        app.Phone.Loop.WaitIdle(Wait);
    }

    ISQLiteDatastore Db => app.Phone.MauiApp.Services.GetRequiredService<ISQLiteDatastore>();

    /// <summary>Polls off the main thread (for the datastore's async calls).</summary>
    static bool Soon(Func<bool> ok)
    {
        // Runs ok on the test thread because datastore calls are blocked on with .Result. Blocking
        // inside the loop could keep it from running continuations those Tasks need.
        for (var end = DateTime.UtcNow + Wait; DateTime.UtcNow < end; Thread.Sleep(200))
            if (ok()) return true;
        return false;
    }

    [Fact]
    public void Tides_nearest_stations_open_the_days_highs_and_lows()
    {
        var map = Map();
        // The ?. turns a null station list into a false comparison, so Soon keeps polling until at
        // least four stations are stored.
        Assert.True(Soon(() => Db.GetTideStations().Result?.Count() >= 4)); // stations came from the tides server at start

        // A Mapsui Position near the Nushagak stations is passed as the handler's only argument.
        Call(map, "LoadTideSelection", new Mapsui.UI.Maui.Position(59.0, -158.75));
        var list = Field<CollectionView>(map, "TideStationList");
        var stations = app.Phone.Loop.Run(() => ((IEnumerable<NoaaTideStations>)list.ItemsSource).ToList());
        // Exactly two stations are expected, in this order, so a third station or a different
        // order fails.
        Assert.Equal(["Dillingham, Nushagak River", "Clarks Point, Nushagak Bay"], stations.Select(s => s.name));
        // Distance is in nautical miles; the range 8 to 10 tolerates rounding around the nearest
        // station.
        Assert.InRange(stations[0].Distance, 8, 10); // nautical miles, nearest first

        // The tap's parameter carries the chosen station, as a tap on its list row would; the
        // sender is null.
        Call(map, "TapGestureRecognizer_Tapped", null, new TappedEventArgs(stations[0]));
        // The tap opens the tide modal, so Current's BindingContext must be its view model; the
        // cast throws if another page opened.
        var vm = (TideViewModalViewModel)app.Phone.Loop.Run(() => Current.BindingContext);
        // Tide data loads asynchronously; at least three predictions and a non-empty chart show
        // that both arrived.
        Assert.True(Until(() => vm.TideData.Count() >= 3 && vm.TideChartData.Count > 0));
        Assert.Equal("Dillingham, Nushagak River", vm.Station.name);
        // Every prediction time falls between midnight today and midnight tomorrow, inclusive.
        Assert.All(vm.TideData, p => Assert.InRange(p.t.Date, DateTime.Today, DateTime.Today.AddDays(1)));
        // The current height must lie within that day's lowest and highest predicted values.
        Assert.InRange(vm.TideHeight, vm.TideData.Min(p => p.v), vm.TideData.Max(p => p.v));
        Back();
    }

    /// <summary>Adds user waypoints north of the current position, the given nautical miles away.</summary>
    List<Waypoint> AddWaypoints(params double[] miles)
    {
        var here = App.CurrentPosition;
        // One nautical mile of latitude is one minute, so nm / 60 degrees: 30 nm adds 0.5°, 6 nm
        // adds 0.1°. The "N" format gives 32 hex digits without dashes, keeping names unique.
        var list = miles.Select(nm => new Waypoint { Name = $"wp-{Guid.NewGuid():N}", Lat = here.Latitude + nm / 60, Lng = here.Longitude }).ToList();
        // GetAwaiter().GetResult() blocks and rethrows the original exception rather than an
        // AggregateException.
        foreach (var w in list) Db.AddWaypoint(w).GetAwaiter().GetResult();
        return list;
    }

    [Fact]
    public void Waypoints_listed_with_distance_edited_and_deleted_out_of_routes()
    {
        // At 30 nm and 6 nm, wps[1] is the nearer one.
        var wps = AddWaypoints(30, 6);
        // The route lists both waypoints, so deleting one later can be checked against it.
        var route = new Route { Name = $"r-{Guid.NewGuid():N}", Waypoints = [wps[0].GUID, wps[1].GUID] };
        Db.AddRoute(route).GetAwaiter().GetResult();
        var map = Map();

        Call(map, "PushWaypointsPage", null, EventArgs.Empty);
        var list = app.Phone.Loop.Run(() => (ViewWaypointsPage)Current);
        var vm = (BrideZa.ViewModels.ViewWaypointsViewModel)list.BindingContext;
        // Waypoints from earlier tests remain in the shared database, so only this test's two are
        // counted.
        Assert.True(Until(() => vm.Waypoints.Count(w => wps.Any(x => x.GUID == w.GUID)) == 2));
        var shown = app.Phone.Loop.Run(() => vm.Waypoints.Where(w => wps.Any(x => x.GUID == w.GUID)).ToList());
        // The 6 nm waypoint must come before the 30 nm one.
        Assert.Equal(wps[1].GUID, shown[0].GUID); // nearest first
        Assert.InRange(shown[0].Distance, 5.9, 6.1);

        Call(list, "TapGestureRecognizer_Tapped", null, new TappedEventArgs(shown[0]));
        var edit = app.Phone.Loop.Run(() => (EditWaypointPage)Current);
        var evm = (BrideZa.ViewModels.EditWaypointViewModel)edit.BindingContext;
        // The edits run on the loop because the bound properties notify the page.
        app.Phone.Loop.Run(() =>
        {
            evm.WaypointEdit.Name += " & reef+1"; // '&' and '+' reach the edit page whole
            evm.WaypointEdit.Description = "reef";
            evm.WaypointEdit.LoadOnMap = false;
        });
        var icon = "DrasaRo.Resources.Icons.buoy.png"; // the first commit ships no icon resources, so Icons is empty
        // The icon arrives as the tap's LogIcons parameter; its Name is what the saved IconSource
        // must equal.
        Call(edit, "Icon_Tapped", null, new TappedEventArgs(new LogIcons { Name = icon }));
        Back(); // leaving saves
        var saved = Db.GetWaypoints(false).Result.Single(w => w.GUID == wps[1].GUID);
        // One tuple comparison checks all four saved fields together.
        Assert.Equal((wps[1].Name + " & reef+1", "reef", false, icon), (saved.Name, saved.Description, saved.LoadOnMap, saved.IconSource));

        // The list page still lies under the stack after the save, so its handler opens the saved
        // row again.
        Call(list, "TapGestureRecognizer_Tapped", null, new TappedEventArgs(saved));
        edit = app.Phone.Loop.Run(() => (EditWaypointPage)Current);
        Assert.Equal(saved.Name, app.Phone.Loop.Run(() => ((BrideZa.ViewModels.EditWaypointViewModel)edit.BindingContext).WaypointEdit.Name));
        // Answers the delete confirmation the handler raises.
        app.Phone.Answers.Enqueue("Delete");
        Call(edit, "DeleteWaypoint_Clicked", null, EventArgs.Empty);
        Assert.DoesNotContain(Db.GetWaypoints(false).Result, w => w.GUID == wps[1].GUID);
        // Deleting the waypoint also removed its GUID from the route, leaving only wps[0].
        Assert.Equal([wps[0].GUID], Db.GetRoutes().Result.Single(r => r.GUID == route.GUID).Waypoints);
        // After the delete, the edit page has gone and the same list page instance is on top.
        Assert.Same(list, Current);
        Back();
    }

    [Fact]
    public void Waypoint_shared_with_a_group_and_sharing_stopped()
    {
        var wp = AddWaypoints(7)[0];
        var sub = app.Phone.Loop.Run(() => App.AppSettings.UserSub);
        // An empty UserSub is replaced by a fresh one so the app counts as signed in; the old
        // value is put back at the end.
        app.Phone.Loop.Run(() => App.AppSettings.UserSub = sub == "" ? $"user-{Guid.NewGuid():N}" : sub); // signed in
        var group = new Group { GroupName = $"g-{Guid.NewGuid():N}" };
        // AddGroup is not awaited, hence the Soon poll before the group is used.
        Db.AddGroup(group);
        // Reads the group from the store on each call, so later asserts see its current shared
        // list.
        Group Stored() => Db.GetGroups().Result.SingleOrDefault(g => g.GUID == group.GUID);
        Assert.True(Soon(() => Stored() != null));
        Call(Map(), "PushWaypointsPage", null, EventArgs.Empty);
        Call(Current, "TapGestureRecognizer_Tapped", null, new TappedEventArgs(wp));
        var edit = app.Phone.Loop.Run(() => (EditWaypointPage)Current);
        var vm = (BrideZa.ViewModels.EditWaypointViewModel)edit.BindingContext;
        Assert.False(vm.ReadOnly); // own waypoint: Share Waypoint shows

        // Fills GroupShareList with the groups the waypoint can be shared with.
        Call(edit, "ShareWaypointButton_Clicked", null, EventArgs.Empty);
        var shown = app.Phone.Loop.Run(() => ((IEnumerable<Group>)Field<CollectionView>(edit, "GroupShareList").ItemsSource).Single(g => g.GUID == group.GUID));
        Call(edit, "GroupShare_Tapped", null, new TappedEventArgs(shown));
        Assert.True(Until(() => vm.SharedGroups.Any(g => g.GUID == group.GUID)));
        // The group's shared features are now exactly this waypoint.
        Assert.Equal([wp.GUID], Stored().SharedFeaturesGUIDs);
        // With a single group, GroupGUIDList is just that group's GUID, with no separator.
        Assert.Equal(group.GUID, vm.WaypointEdit.GroupGUIDList);

        // The handler receives the group through the sender's CommandParameter, as the row's Stop
        // Sharing button carries it.
        Call(edit, "StopSharingButton_Clicked", new Button { CommandParameter = vm.SharedGroups.Single(g => g.GUID == group.GUID) }, EventArgs.Empty);
        Assert.True(Until(() => vm.SharedGroups.Count == 0));
        Assert.Empty(Stored().SharedFeaturesGUIDs);
        Back(); // leaving saves the waypoint's group list
        // Saving on leave is asynchronous, so the empty group list is polled for.
        Assert.True(Soon(() => Db.GetWaypoints(false).Result.Single(w => w.GUID == wp.GUID).GroupGUIDList == ""));
        // Pops the waypoints list as well, back to the map.
        Back();
        Db.DeleteGroup(group);
        app.Phone.Loop.Run(() => App.AppSettings.UserSub = sub);
    }

    [Fact]
    public void Routes_built_in_order_coloured_exported_and_deleted()
    {
        // Four waypoints, 1 to 4 nm north.
        var wps = AddWaypoints(1, 2, 3, 4);
        var map = Map();
        Call(map, "PushRoutesPage", null, EventArgs.Empty);
        var routes = app.Phone.Loop.Run(() => (RoutesList)Current);
        Call(routes, "NewRoute_Clicked", null, EventArgs.Empty);
        var page = app.Phone.Loop.Run(() => (EditRoutePage)Current);
        var vm = (BrideZa.ViewModels.EditRouteViewModel)page.BindingContext;
        // AllWaypoints loads asynchronously; every one of the four must be present before they are
        // added.
        Assert.True(Until(() => wps.All(w => vm.AllWaypoints.Any(a => a.GUID == w.GUID))));
        var name = $"route-{Guid.NewGuid():N}";
        app.Phone.Loop.Run(() =>
        {
            void Add(Waypoint w) => vm.AddRouteWaypoints(vm.AllWaypoints.First(a => a.GUID == w.GUID));
            foreach (var w in wps[..3]) Add(w);
            vm.RemoveRouteWaypoints(vm.WaypointList[1]);
            Add(wps[3]);
            vm.RemoveRouteWaypoints(vm.WaypointList[2]); // the one just added
            vm.RouteEdit.Name = name;
            vm.RouteEdit.LoadOnMap = true; // "Display on map": export asks for it
            // The first colour other than Black, so the saved ColorLine shows that the choice was
            // kept.
            vm.SelectedColorName = vm.ColorNames.First(c => c != "Black");
        });
        // SaveRoute starts on the loop, and its Task<bool> is then waited on from the test thread.
        Assert.True(app.Phone.Loop.Run(() => vm.SaveRoute()).GetAwaiter().GetResult());
        var saved = Db.GetRoutes().Result.Single(r => r.Name == name);
        Assert.Equal([wps[0].GUID, wps[2].GUID], saved.Waypoints);
        Assert.Equal(vm.SelectedColorName, saved.ColorLine);

        app.Phone.Loop.Run(() => vm.ExportGeoJson());
        app.Phone.Loop.WaitIdle(Wait);
        // The export is written to app.Home under the route's name.
        var path = Path.Combine(app.Home, name + ".json");
        // The phone records the share request as "share file " followed by the path.
        Assert.Contains($"share file {path}", app.Phone.Opened);
        var geo = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
        // The GeoJSON must hold the two waypoint Points followed by one LineString, in that order.
        Assert.Equal(["Point", "Point", "LineString"], geo["features"]!.Select(f => (string)f["geometry"]!["type"]!));

        app.Phone.Answers.Enqueue("Delete");
        Call(page, "Delete_Clicked", null, EventArgs.Empty);
        Assert.DoesNotContain(Db.GetRoutes().Result, r => r.Name == name);
        // After the delete, the same routes list instance is on top.
        Assert.Same(routes, Current);
        Back();
    }

    [Fact]
    public void Settings_saved_on_leaving_clear_tides_feedback_and_about()
    {
        Call(Map(), "LoadSettings", null, EventArgs.Empty);
        var settings = app.Phone.Loop.Run(() => (SettingsPage)Current);
        var vm = (BrideZa.ViewModels.SettingsViewModel)settings.BindingContext;
        app.Phone.Loop.Run(() => vm.Items.TidesListToShowOnMap = 7);
        // Finds the row whose first child is that label, then the only Entry inside it.
        var sharing = app.Phone.Loop.Run(() => settings.GetVisualTreeDescendants().OfType<StackLayout>()
            .First(r => r.Children.FirstOrDefault() is Label { Text: "Location Sharing interval in seconds" }).GetVisualTreeDescendants().OfType<Entry>().Single());
        // The current interval is kept to prove the refused value left the text unchanged.
        var interval = app.Phone.Loop.Run(() => sharing.Text);
        app.Phone.Loop.Run(() => sharing.Text = "2.0"); // below three seconds: a notice
        app.Phone.Loop.WaitIdle(Wait);
        Assert.Equal(interval, app.Phone.Loop.Run(() => sharing.Text)); // refused
        // Trace: the text equals the old interval, so it is cleared and "1" typed, giving "1"; the
        // next pass gives "15".
        foreach (var digit in "15") // typed a digit at a time: the "1" on the way is not refused
            app.Phone.Loop.Run(() => sharing.Text = (sharing.Text == interval ? "" : sharing.Text) + digit);
        app.Phone.Loop.WaitIdle(Wait);
        Assert.Equal("15", app.Phone.Loop.Run(() => sharing.Text));

        // A separate connection on the app's database file lets the test count rows directly;
        // using disposes it at the end.
        using var db = new SQLite.SQLiteConnection(Path.Combine(app.Home, "MySQLite.db3"));
        Assert.True(Soon(() => db.Table<TidePrediction>().Count() > 0)); // the offline tides loaded at start
        // Confirms the clear prompt.
        app.Phone.Answers.Enqueue("Ok");
        Call(settings, "ClearLocalTides", null, EventArgs.Empty);
        Assert.True(Soon(() => db.Table<TidePrediction>().Count() == 0));

        var body = $"feedback-{Guid.NewGuid():N}";
        Call(settings, "SendFeedback", null, EventArgs.Empty);
        var feedback = app.Phone.Loop.Run(() => (FeedbackPage)Current);
        app.Phone.Loop.Run(() => ((BrideZa.ViewModels.FeedbackViewModel)feedback.BindingContext).Feedback = body);
        Call(feedback, "Send_Clicked", null, EventArgs.Empty);
        var state = app.Server.Services.GetRequiredService<BrideZaServer.State>();
        // The lock guards the server's shared state; the feedback must carry the body and the
        // settings' SubValidationToken as PurchaseToken.
        lock (state) Assert.Contains(state.Feedback, f => f["body"] == body && f["PurchaseToken"] == vm.Items.SubValidationToken);
        Assert.Same(settings, Current); // back after the thank-you

        Call(settings, "AboutButton", null, EventArgs.Empty);
        var about = app.Phone.Loop.Run(() => ((StackLayout)((AboutPage)Current).Content).Children.OfType<Label>().Select(l => l.Text).ToList());
        // Exactly two labels, the version coming from the app assembly.
        Assert.Equal(["BrideZa", "Version " + typeof(App).Assembly.GetName().Version], about);
        Back();

        Back(); // leaving the settings page saves the row the start reads
        // SharingFrequency is compared through ToString, so "15" matches whatever numeric type it
        // has.
        Assert.Equal((7, "15"), (Db.GetSetting(1).Result.TidesListToShowOnMap, Db.GetSetting(1).Result.SharingFrequency.ToString()));
    }

    [Fact]
    public void Settings_help_button_shows_its_text()
    {
        Call(Map(), "LoadSettings", null, EventArgs.Empty);
        var settings = app.Phone.Loop.Run(() => (SettingsPage)Current);
        var seen = new List<string>();
        var log = app.Phone.Log;
        // Collects every log line while still forwarding to the previous logger; the finally block
        // puts it back.
        app.Phone.Log = t => { lock (seen) seen.Add(t); log?.Invoke(t); };
        try
        {
            // "Navigation".Equals tolerates buttons with no CommandParameter; SendClicked fires
            // the click as a tap would.
            app.Phone.Loop.Run(() => ((IButtonController)settings.GetVisualTreeDescendants().OfType<Button>().First(b => "Navigation".Equals(b.CommandParameter))).SendClicked());
            app.Phone.Loop.WaitIdle(Wait);
        }
        finally { app.Phone.Log = log; }
        // The alert is logged as title, message and buttons, so the help text must be shown in
        // full with an Ok button.
        lock (seen) Assert.Contains($"alert on SettingsPage: Navigation | {App.ConstantsVar.NavigationHelp} [Ok]", seen);
        Back();
    }

    [Fact]
    public void Watch_alarm_alerts_and_sounds_at_zero_resets_and_stops()
    {
        Call(Map(), "WatchAlarm_Clicked", null, EventArgs.Empty);
        var page = app.Phone.Loop.Run(() => (WatchAlarmControlModal)Current);
        var vm = (WatchAlarmControlViewModel)page.BindingContext;
        var buttons = app.Phone.Loop.Run(() => ((StackLayout)page.Content).Children.OfType<Button>().ToList()); // Start / Reset, Stop
        // Index 0 is Start or Reset, index 1 is Stop.
        void Tap(int i) => app.Phone.Loop.Run(() => ((IButtonController)buttons[i]).SendClicked());
        // Resethistory lists its newest entry first, as the Take(3) checks show.
        var history = () => app.Phone.Loop.Run(() => vm.Resethistory.Select(h => h.Type).ToList());
        var player = Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.Current;
        var answer = app.Phone.Answer;
        var alarms = new List<(DrasaRo.Platform.Dialog Dialog, TaskCompletionSource<string> Reply)>();
        // Watch Alarm dialogs stay open until Reply completes their TaskCompletionSource, so the
        // alert can go unanswered; any other dialog goes to the previous answerer.
        app.Phone.Answer = d => { if (d.Title != "Watch Alarm") return answer(d); lock (alarms) { alarms.Add((d, new())); return alarms[^1].Reply.Task; } };
        void Reply(string button) { lock (alarms) alarms[^1].Reply.SetResult(button); }
        int Alarms() { lock (alarms) return alarms.Count; }
        try
        {
            // A countdown of zero makes starting go straight to the alert.
            app.Phone.Loop.Run(() => vm.CountdownValue = 0);
            Tap(0);
            Assert.True(Soon(() => Alarms() == 1)); // at zero
            Assert.Equal(["Reset", "Stop"], alarms[0].Dialog.Buttons);
            Assert.True(Soon(() => player.IsPlaying)); // unanswered for five seconds: the sound plays
            app.Phone.Loop.Run(() => vm.CountdownValue = 15);
            Reply("Reset");
            Assert.True(Soon(() => !player.IsPlaying && vm.TimerCount < TimeSpan.FromMinutes(-14))); // silenced, counting down again
            // Newest first: Start, then Alarm Sounding, then Reset.
            Assert.Equal(["Reset", "Alarm Sounding", "Start"], history().Take(3));

            app.Phone.Loop.Run(() => vm.CountdownValue = 0);
            Tap(0); // reset to zero: the alert again
            Assert.True(Soon(() => Alarms() == 2));
            // Answered after 1.5 s, well inside the five seconds before the sound.
            Thread.Sleep(1500);
            Reply("Stop"); // within five seconds: no sound
            // Waits past the five seconds to show the sound never started.
            Thread.Sleep(5000);
            Assert.False(player.IsPlaying);
            // Newest first: Stopped, then this round's Reset, then the earlier one.
            Assert.Equal(["Stopped", "Reset", "Reset"], history().Take(3));

            // The countdown is still zero, so a third alert comes, and unanswered, it sounds.
            Tap(0);
            Assert.True(Soon(() => Alarms() == 3 && player.IsPlaying));
            Tap(1); // the Stop button silences it
            Assert.False(player.IsPlaying);
            // Completes the third dialog's pending Task so nothing is left waiting.
            Reply("Stop");
        }
        finally
        {
            // Restores the answerer and the countdown even when an assert fails, so later tests
            // are unaffected.
            app.Phone.Answer = answer;
            app.Phone.Loop.Run(() => vm.CountdownValue = 15);
            Back();
        }

        // closed, its view model is told of the timer no more; the one opened next is
        var told = new List<object>();
        // Records each sender; subscribed only after the first modal closed, so any entry from vm
        // would come from the running timer.
        System.ComponentModel.PropertyChangedEventHandler hear = (s, e) => { lock (told) told.Add(s); };
        vm.PropertyChanged += hear;
        Call(Map(), "WatchAlarm_Clicked", null, EventArgs.Empty);
        var next = app.Phone.Loop.Run(() => (WatchAlarmControlModal)Current);
        ((WatchAlarmControlViewModel)next.BindingContext).PropertyChanged += hear;
        buttons = app.Phone.Loop.Run(() => ((StackLayout)next.Content).Children.OfType<Button>().ToList()); // Tap now presses the next modal's
        Tap(0);
        // More than three change events show that the new modal's view model follows the timer.
        Assert.True(Soon(() => { lock (told) return told.Count > 3; }));
        Tap(1);
        Back();
        // The closed modal's view model sent nothing while the new one ran.
        lock (told) Assert.DoesNotContain(vm, told);
    }

    [Fact]
    public void Long_press_new_log_opens_a_new_log_at_that_point()
    {
        var map = Map();
        // Picks that choice from the long press's action sheet.
        app.Phone.Answers.Enqueue("New Log Entry");
        Call(map, "LongClick", new Mapsui.UI.Maui.Position(58.81, -158.61));
        // IsType returns the typed page, whose view model holds the new entry.
        var entry = app.Phone.Loop.Run(() => Assert.IsType<LogEntryPage>(Current)).vm.LogEntryVar;
        Assert.Equal(("New Log", 58.81, -158.61), (entry.Name, entry.Lat, entry.Lng));
        Back();
    }

    [Fact]
    public void Weather_for_a_point_shows_forecast_days_and_marine_zone()
    {
        var map = Map();
        // The configured number of forecast days, read before the request.
        var days = app.Phone.Loop.Run(() => App.AppSettings.WeatherForcastedDefaultDays);
        // Picks that choice from the long press's action sheet.
        app.Phone.Answers.Enqueue("Get Weather");
        Call(map, "LongClick", new Mapsui.UI.Maui.Position(58.8, -158.6));
        var vm = (BrideZa.ViewModels.WeatherViewModel)app.Phone.Loop.Run(() => (WeatherDetail)Current).BindingContext;
        Assert.True(Until(() => vm.NOAAWeather != null));
        Assert.Equal(days + 1, vm.Weather.days.Count); // today through today + days
        // Day strings use yyyy-MM-dd, and the first one is today.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), vm.Weather.days[0].datetime);
        Assert.Equal(("PKZ901", "Nushagak Bay"), (vm.NOAAWeather.ZoneID, vm.NOAAWeather.ZoneName));
        Assert.NotEmpty(vm.NOAAWeather.WeatherList);
        Back();
    }

    [Fact]
    public void Tide_overlay_shows_the_chosen_station_and_the_station_list_searches_by_name()
    {
        var map = Map();
        Assert.True(Soon(() => Db.GetTideStations().Result?.Count() >= 4));
        app.Phone.Answers.Enqueue("Ok"); // "To enable the tide overlay please select a tide station."
        // With no station chosen, the handler prompts, and the queued Ok answers it.
        Call(map, "TideOverlay_Clicked", null, EventArgs.Empty);
        // Picks that choice from the long press's action sheet.
        app.Phone.Answers.Enqueue("View Tides");
        Call(map, "LongClick", new Mapsui.UI.Maui.Position(58.85, -158.55));
        // The list is ordered nearest first, so First is the closest station to the press.
        var nearest = app.Phone.Loop.Run(() => ((IEnumerable<NoaaTideStations>)Field<CollectionView>(map, "TideStationList").ItemsSource).First());
        Call(map, "TapGestureRecognizer_Tapped", null, new TappedEventArgs(nearest));
        Assert.True(app.Phone.Loop.Run(() => Field<ContentView>(map, "TideOverlayView").IsVisible));
        // The overlay's view model is the bound context of its StackLayout.
        var overlay = app.Phone.Loop.Run(() => (TideViewModalViewModel)Field<StackLayout>(map, "TideOverlayStackLayout").BindingContext);
        Assert.Equal("Clarks Point, Nushagak Bay", overlay.Station.name);
        Assert.True(Until(() => overlay.TideChartData.Count > 0));
        Assert.Same(map, Current); // chosen for the overlay, not opened
        Call(map, "TideOverlayGestureRecognizer_Tapped", null, EventArgs.Empty);

        Call(map, "LoadTideStationsList_Clicked", null, EventArgs.Empty);
        var list = app.Phone.Loop.Run(() => (TideStationList)Current);
        var vm = (TideStationModalViewModel)list.BindingContext;
        // Typing into the named SearchBar filters the stations by name.
        app.Phone.Loop.Run(() => Field<SearchBar>(list, "SearchBar").Text = "nushagak");
        // Exactly two stations match "nushagak".
        Assert.True(Until(() => vm.TideStationList.Count == 2));
        // The station is picked by id rather than by position in the filtered list.
        Call(list, "TapGestureRecognizer_Tapped", null, new TappedEventArgs(vm.TideStationList.First(s => s.id == "9465374")));
        Assert.Equal("Dillingham, Nushagak River", app.Phone.Loop.Run(() => ((TideViewModalViewModel)Current.BindingContext).Station.name));
        // The first Back pops the tide modal and the second pops the station list.
        Back();
        Back();
    }

    [Fact]
    public void Distance_helper_takes_x_as_longitude_and_shrinks_it_with_latitude()
    {
        // MPoint takes x as longitude and y as latitude, so one degree of latitude gives 60 nm.
        Assert.Equal(60.0, MapPage.DistanceInKnots(new Mapsui.MPoint(-158, 59), new Mapsui.MPoint(-158, 60)));
        Assert.Equal(30.4, MapPage.DistanceInKnots(new Mapsui.MPoint(-158, 59.5), new Mapsui.MPoint(-157, 59.5))); // about 60 nm x cos 59.5
        Assert.Equal(21598.3, MapPage.DistanceInKnots(null, new Mapsui.MPoint(0, 0))); // no point: far beyond any station
    }

    [Fact]
    public void Stations_in_area_widen_the_box_up_to_three_degrees()
    {
        Assert.True(Soon(() => Db.GetTideStations().Result?.Count() >= 4));
        Assert.Equal(["9454050"], Db.GetStationsInArea(61.5, -147.3, 1).Result.Select(s => s.id)); // Cordova, 1.55 degrees of longitude away
        // No station lies within the widened box around this open-ocean point.
        Assert.Empty(Db.GetStationsInArea(30, -140, 1).Result);
        // An empty name with an id looks the station up by id alone.
        Assert.Equal(["9447130"], Db.GetTideStations("", "9447130").Result.Select(s => s.id));
        Assert.Equal(["9447130"], Db.GetTideStations("wa").Result.Select(s => s.id)); // by name or state
    }

    [Fact]
    public void Route_export_needs_display_on_map_and_two_waypoints()
    {
        var wps = AddWaypoints(4, 5);
        // Built directly, without navigation, so only ExportGeoJson's own checks decide.
        var vm = app.Phone.Loop.Run(() => new BrideZa.ViewModels.EditRouteViewModel());
        // The count before the exports; it must be unchanged at the end.
        var opened = app.Phone.Opened.Count;
        // Case one: a single waypoint with map display on. Case two: two waypoints with display
        // off. Neither may export.
        foreach (var (guids, onMap) in new[] { (new List<string> { wps[0].GUID }, true), (wps.Select(w => w.GUID).ToList(), false) })
        {
            app.Phone.Loop.Run(() => vm.RouteEdit = new Route { Name = $"x-{Guid.NewGuid():N}", Waypoints = guids, LoadOnMap = onMap });
            app.Phone.Loop.Run(() => vm.ExportGeoJson());
            app.Phone.Loop.WaitIdle(Wait);
            // Neither case writes a file under the route's name.
            Assert.False(File.Exists(Path.Combine(app.Home, vm.RouteEdit.Name + ".json")));
        }
        Assert.Equal(opened, app.Phone.Opened.Count);
    }

    [Fact]
    public void System_waypoints_open_read_only()
    {
        var vm = app.Phone.Loop.Run(() =>
        {
            var edit = new BrideZa.ViewModels.EditWaypointViewModel();
            // The waypoint arrives as JSON under the "waypoint" key, as navigation passes it; the
            // SystemCreated type makes the page read-only.
            edit.ApplyQueryAttributes(new Dictionary<string, object> { ["waypoint"] = Newtonsoft.Json.JsonConvert.SerializeObject(new Waypoint { WayPointType = "SystemCreated" }) });
            return edit;
        });
        Assert.True(vm.ReadOnly);
    }
}
