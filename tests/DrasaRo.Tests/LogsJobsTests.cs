/*
 * Drives each job of the Logs tab through the pages the running app shows, on the one app that the
 * "app" collection fixture shares. Each test seeds logs straight into the app's datastore under a
 * name prefix of its own, then opens the Logs tab searched by that prefix. It moves with Shell
 * routes and raises the pages' own handlers by reflection, and after each step it waits on the
 * main loop until the app is idle. Dialog answers and picked files are queued on the Phone before
 * the tap that needs them. Results fed by the server, such as tides and weather, are polled with
 * Soon rather than trusted to Settle.
 */
using System.Reflection;
using BrideZa;
using BrideZa.Models;
using BrideZa.Services;
using BrideZa.Views;

namespace DrasaRo.Tests;

/// <summary>The jobs of the Logs tab, each through the page the app shows for it.</summary>
[Collection("app")]
public class LogsJobsTests(AppFixture app)
{
    /// <summary>
    /// This is the datastore of the running app, so logs saved here appear in the Logs tab and a
    /// delete made by a page can be checked here.
    /// </summary>
    ISQLiteDatastore Db => app.Phone.MauiApp.Services.GetRequiredService<ISQLiteDatastore>();

    /// <summary>
    /// Runs f on the app's main loop and hands back its result, so that Shell, pages and view
    /// properties are touched from that loop.
    /// </summary>
    T Main<T>(Func<T> f) => app.Phone.Loop.Run(f);

    /// <summary>
    /// Blocks the test thread until the main loop has no work left, waiting at most 30 s.
    /// </summary>
    void Settle() => app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(30));

    /// <summary>Goes where a tap goes and waits until the app is idle.</summary>
    void Go(string route)
    {
        // GoToAsync starts on the loop, but its Task is awaited from the test thread; Settle then
        // lets the handlers of the page that appears finish.
        Main(() => Shell.Current.GoToAsync(route)).GetAwaiter().GetResult();
        Settle();
    }

    Page Current => Main(() => Shell.Current.CurrentPage);

    /// <summary>Raises a page's own event handler (a tap, a click) on the main loop.</summary>
    void Tap(object page, string handler, object sender = null, EventArgs e = null)
    {
        // The handler is looked up by name, public or not, and called with (sender, e) as a tap
        // would call it; a wrong name makes GetMethod return null, so the Invoke call throws.
        Main(() => page.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Invoke(page, [sender, e ?? EventArgs.Empty]));
        Settle();
    }

    LogEntry Save(LogEntry log)
    {
        // Returns the same object so the test can later match its GUID against what the pages
        // show.
        Db.AddorUpdateLog(log).GetAwaiter().GetResult();
        return log;
    }

    /// <summary>The Logs tab, searched for this test's own logs.</summary>
    LogList OpenLogList(string search)
    {
        // The "//" prefix makes the route absolute, so the Logs tab opens at its root whatever
        // page came before.
        Go("//LogList");
        var list = Assert.IsType<LogList>(Current);
        // The search matches body text as well as names: "listrock" finds ListKept and ListGone
        // through their TextBody.
        Main(() => list.FindByName<SearchBar>("SearchField2").Text = search);
        Settle();
        return list;
    }

    /// <summary>
    /// This reads the view's ItemsSource, so callers wrap it in Main.
    /// </summary>
    static IEnumerable<LogEntry> Shown(LogList list) => (IEnumerable<LogEntry>)list.FindByName<CollectionView>("LogsListView").ItemsSource;

    [Fact]
    public void Log_list_shows_searches_deletes_and_opens_a_new_log()
    {
        var kept = Save(new LogEntry { Name = "ListKept", TextBody = "halibut near listrock" });
        var gone = Save(new LogEntry { Name = "ListGone", TextBody = "listrock too" });
        var list = OpenLogList("listrock");
        // The names are sorted ordinally and then reversed, so the check does not depend on list
        // order: 'K' > 'G' puts ListKept ahead of ListGone.
        Assert.Equal(["ListKept", "ListGone"], Main(() => Shown(list).Select(l => l.Name).Order(StringComparer.Ordinal).Reverse().ToList()));

        // The swipe item's CommandParameter carries the log, as the swipe on that row would.
        Tap(list, "DeleteCatch_Invoked", new SwipeItem { CommandParameter = gone });
        Assert.DoesNotContain(Db.GetLogEntries().GetAwaiter().GetResult(), l => l.GUID == gone.GUID);
        Assert.Equal(["ListKept"], Main(() => Shown(list).Select(l => l.Name).ToList()));

        Tap(list, "CreateNewLog");
        var entry = Assert.IsType<LogEntryPage>(Current);
        Assert.Equal("New Log", entry.vm.LogEntryVar.Name);
        Go("..");
    }

    LogEntryPage Open(LogList list, LogEntry log)
    {
        // Executes the list view model's ItemTapped command, which is what tapping a row does.
        Main(() => { ((BrideZa.ViewModels.LogListViewModel)list.BindingContext).ItemTapped.Execute(log); return 0; });
        Settle();
        return Assert.IsType<LogEntryPage>(Current);
    }

    /// <summary>Types a count into the last catch row, as the user does in its Count field.</summary>
    void TypeCount(LogEntryPage page, string count) => Main(() => ((IVisualTreeElement)page.FindByName<VerticalStackLayout>("StackedCatches").Children.Last())
        .GetVisualTreeDescendants().OfType<Entry>().First(e => e.Placeholder == "Count").Text = count);

    [Fact]
    public void Log_entry_edits_counts_saves_and_reopens_what_was_saved()
    {
        // The characters & + # % and = check that text survives the save and reload unchanged.
        var log = Save(new LogEntry { Name = "EntryAmp", District = "EntryNushagak", TextBody = "cod & ling + 2 #3 = 100%", Tags = "a+b" });
        var other = Save(new LogEntry { Name = "EntryOther", District = "EntryTogiak" });
        var list = OpenLogList("EntryAmp");
        var page = Open(list, log);
        Assert.Equal("cod & ling + 2 #3 = 100%", page.vm.LogEntryVar.TextBody);
        Assert.Equal("a+b", page.vm.LogEntryVar.Tags);

        Main(() => page.vm.LogEntryVar.Name = "EntryEdited");
        Tap(page, "Icon_Tapped", null, new TappedEventArgs(new LogIcons { Name = "DrasaRo.Resources.Icons.crab.png" }));
        // The first row added is the Delivery row, typed 3, and the Set row follows with 2; the
        // counter on row 0 then adds one, so the totals are (3+1, 2) = (4, 2).
        Tap(page, "NewCatchClicked");
        TypeCount(page, "3");
        Tap(page, "NewSetClicked");
        TypeCount(page, "2");
        Tap(page, "SwipeCatchCount_Invoked", new SwipeItem { CommandParameter = page.vm.CatchList[0] });
        var counter = Assert.IsType<BrideZa.Views.Modals.CounterPopupPage>(Current);
        Tap(counter, "IncrementButton_Clicked");
        Tap(counter, "SaveButton_Clicked");
        Assert.Same(page, Current);
        Assert.Equal((4, 2), (page.vm.TotalDelivery, page.vm.TotalSets));

        // This is queued before the tap, so the dialog that SaveLog raises is answered with Exit;
        // the next assert expects the Logs tab after it.
        app.Phone.Answers.Enqueue("Exit");
        Tap(page, "SaveLog");
        Assert.IsType<LogList>(Current);
        var saved = (LogEntry)Db.FindLogEntry(log.GUID).GetAwaiter().GetResult();
        Assert.Equal(("EntryEdited", "DrasaRo.Resources.Icons.crab.png"), (saved.Name, saved.IconSource));
        Assert.Equal([("Delivery", 4), ("Set", 2)], saved.Catches.Select(c => (c.Type, c.Count)));

        page = Open(list, saved);
        // Reopening reads back from the database, so the two rows and the totals 4 and 2 prove
        // that the catches were saved.
        Assert.Equal((2, 4, 2), (page.vm.CatchList.Count, page.vm.TotalDelivery, page.vm.TotalSets));
        Go("..");
        Assert.Equal("EntryTogiak", Open(list, other).vm.LogEntryVar.District); // not the last-used EntryNushagak
        Go("..");
    }

    [Fact]
    public void Csv_export_writes_a_row_per_catch_and_shares_it_even_without_wind()
    {
        // CsvCalm has two catches and a day without windspeed, and CsvWindy has no catches, which
        // gives three rows: one per catch, plus one for a log without catches.
        Save(new LogEntry { Name = "CsvCalm", Weather = new WeatherEntry { days = [new Day { description = "calm" }] },
            Catches = [new Catch { Name = "c1", Count = 4 }, new Catch { Name = "c2", Count = 5 }] });
        Save(new LogEntry { Name = "CsvWindy", Weather = new WeatherEntry { days = [new Day { description = "gale", windspeed = 40 }] } });
        var list = OpenLogList("Csv");

        Tap(list, "ToolbarItem_Clicked");
        // The export lands in HOME, which the fixture set to an empty temp folder; Skip(1) drops
        // the header row, and column 0 holds the log name.
        var csv = Path.Combine(app.Home, "BrideZaLogs.csv");
        var rows = File.ReadAllLines(csv).Skip(1).Select(r => r.Split(',')).ToList();
        Assert.Equal(["CsvWindy", "CsvCalm", "CsvCalm"], rows.Select(r => r[0]));
        // The share hands the file's path to the Phone, which records it in Opened.
        Assert.Contains(csv, app.Phone.Opened.Last());
    }

    [Fact]
    public void Photo_picked_is_copied_into_the_log_folder_shown_and_opened()
    {
        var log = Save(new LogEntry { Name = "PhotoLog" });
        var page = Open(OpenLogList("PhotoLog"), log);
        var picked = Path.Combine(Directory.CreateTempSubdirectory("drasaro-pick-").FullName, "boat.jpg");
        File.WriteAllBytes(picked, [1, 2, 3]);
        app.Phone.Picks.Enqueue(picked);

        Tap(page, "AddImage_Clicked");
        // The picked file is copied under the log's own GUID folder, and comparing the bytes
        // proves that a copy was made, not just that a path was stored.
        var copy = Path.Combine(app.Home, "LogEntries", log.GUID, "Images", "boat.jpg");
        Assert.Equal([copy], page.vm.ImageList);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(copy));

        Tap(page, "Image_Tapped", null, new TappedEventArgs(copy));
        var viewer = Assert.IsType<BrideZa.Views.Modals.ImageViewer>(Current);
        Assert.Equal(copy, Main(() => ((FileImageSource)viewer.FindByName<Image>("ViewedImage").Source).File));
        Go("..");
        Go("..");
    }

    /// <summary>Waits (up to 20 s) for what a server answer brings.</summary>
    bool Soon(Func<bool> done)
    {
        // Polls every 200 ms from the test thread; after 20 s it returns false, so the calling
        // Assert.True fails instead of hanging.
        for (var end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end; Thread.Sleep(200))
            if (done()) return true;
        return false;
    }

    /// <summary>Taps the map of the PopupMapModal now shown at a place, then goes back as its Back button does.</summary>
    void PickOnMap(double lat, double lng)
    {
        var map = Assert.IsType<BrideZa.Views.Modals.PopupMapModal>(Current);
        // Raises the map's click at that point as a tap would; the Go("..") after it stands for
        // the Back button.
        Main(() => map.FindByName<Mapsui.UI.Maui.MapView>("mapView").RaiseMapClicked(new Mapsui.UI.Maui.Position(lat, lng)));
        Go("..");
    }

    [Fact]
    public void Place_and_catch_are_set_on_the_map_and_the_log_shows_that_days_tides()
    {
        Tap(OpenLogList("PlaceLog"), "CreateNewLog"); // a new log: coming back from each page keeps its edits, saved once
        var page = Assert.IsType<LogEntryPage>(Current);
        var log = page.vm.LogEntryVar;
        Main(() => log.Name = "PlaceLog");
        Tap(page, "NewCatchClicked");

        // Picking a place sets the log's Lat/Lng and starts a tide fetch for the nearest station;
        // every prediction must fall on the log's date.
        Tap(page, "LoadMapView");
        PickOnMap(59.03, -158.46);
        Assert.Equal((59.03, -158.46), (page.vm.LogEntryVar.Lat, page.vm.LogEntryVar.Lng));
        Assert.True(Soon(() => page.vm.TidePredictions.Count > 0));
        Assert.Equal("9465374", page.vm.Station.id); // the nearest: Dillingham
        Assert.All(page.vm.TidePredictions, t => Assert.Equal(log.DateTicks.Date, t.t.Date));

        // Choosing a station through its pin callout returns to the log page and refetches tides
        // for that station, which is also stored on the log.
        Tap(page, "SelectTideStation_Clicked");
        var map = Assert.IsType<BrideZa.Views.Modals.PopupMapModal>(Current);
        var clarks = Main(() => map.FindByName<Mapsui.UI.Maui.MapView>("mapView").Pins.First(p => p.Label == "Clarks Point, Nushagak Bay"));
        Main(() => clarks.Callout.RaiseCalloutClicked());
        Settle();
        Assert.Same(page, Current);
        Assert.True(Soon(() => page.vm.Station.id == "9465261" && page.vm.TidePredictions.Count > 0));
        Assert.Equal("9465261", page.vm.LogEntryVar.TideStation);

        Tap(page, "SwipeCatchLocation_Invoked", new SwipeItem { CommandParameter = page.vm.CatchList[0] });
        PickOnMap(58.9, -158.5);
        Assert.Equal((58.9, -158.5), (page.vm.CatchList[0].Lat, page.vm.CatchList[0].Lng));
        Thread.Sleep(1000); // lets an autosave land
        var saved = Assert.Single(Db.GetLogEntries().GetAwaiter().GetResult(), l => l.GUID == log.GUID);
        // Lat 59.03 comes from the first map pick, and it is found in the database although
        // SaveLog was never tapped.
        Assert.Equal(("PlaceLog", 59.03), (saved.Name, saved.Lat));
        Go("..");
    }

    [Fact]
    public void Weather_of_the_logs_place_and_date_is_shown_kept_and_fetched_again_for_a_new_date()
    {
        var log = Save(new LogEntry { Name = "WeatherLog", Lat = 60.55, Lng = -145.75, DateTicks = new DateTime(2025, 7, 4, 9, 0, 0) });
        var page = Open(OpenLogList("WeatherLog"), log);
        Assert.True(Soon(() => page.vm.DisplayWeatherList.Count > 0));
        Assert.Equal("2025-07-04", page.vm.day.datetime);
        // The weather fetched for the log's place and date is also written back to the stored log.
        Assert.True(Soon(() => ((LogEntry)Db.FindLogEntry(log.GUID).Result).Weather?.days[0].datetime == "2025-07-04"));

        Thread.Sleep(1000); // the page takes date changes one second after it appeared
        // Changing the page's first DatePicker makes it fetch the weather of the new date and
        // replace the day kept on the log.
        Main(() => ((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<DatePicker>().First().Date = new DateTime(2025, 1, 15));
        Assert.True(Soon(() => page.vm.day.datetime == "2025-01-15"));
        Assert.Equal("2025-01-15", page.vm.LogEntryVar.Weather.days[0].datetime);
        Go("..");
    }

    [Fact]
    public void Analytics_filters_shows_totals_records_and_charts_and_opens_the_log_behind_a_record()
    {
        var a = Save(new LogEntry { Name = "AnaLogA", District = "AnaNorth", Catches = [
            new Catch { Type = "Set", Count = 10, Species = "AnaCod", GearDescription = "AnaNet" },
            new Catch { Type = "Delivery", Count = 7, Species = "AnaCod", GearDescription = "AnaNet" }] });
        var big = Save(new LogEntry { Name = "AnaLogB", District = "AnaSouth", Catches = [
            new Catch { Type = "Delivery", Count = 20, Species = "AnaLing", GearDescription = "AnaLine" },
            new Catch { Type = "Set", Count = 8, Species = "AnaLing", GearDescription = "AnaLine" }] });
        Tap(OpenLogList("AnaLog"), "LoadAnalyticsClicked");
        var page = Assert.IsType<LogAnalyticsPage>(Current);
        var vm = page.vm;
        // Worked totals: deliveries 7+20 = 27 and sets 10+8 = 18 over 2 logs; AnaLogB holds the
        // highest delivery (20) and AnaLogA the highest set (10).
        Assert.Equal((2, 27, 18), (vm.LogsAnalyzed, vm.TotalDeliveries, vm.TotalCatchSets));
        Assert.Equal((big.GUID, a.GUID), (vm.HighestDelivery.GUID, vm.HighestSet.GUID));
        // The delivery chart accumulates in log order: 7, then 7+20 = 27.
        Assert.Equal([7.0, 27.0], vm.DeliveryCumulativeChart.Select(c => (double)c.Catch));

        (int, int) Pick(string picker, string item)
        {
            Main(() => page.FindByName<Picker>(picker).SelectedItem = item);
            Settle();
            return (vm.TotalDeliveries, vm.TotalCatchSets);
        }
        // Each filter is reset to All before the next, so each result reflects one filter: AnaCod
        // and AnaNet select only AnaLogA's (7, 10), and AnaSouth selects AnaLogB's (20, 8).
        Assert.Equal((7, 10), Pick("SpeciesPicker", "AnaCod"));
        Pick("SpeciesPicker", "All");
        Assert.Equal((20, 8), Pick("DistrictPicker", "AnaSouth"));
        Pick("DistrictPicker", "All");
        Assert.Equal((7, 10), Pick("GearPicker", "AnaNet"));
        Assert.Equal(2, vm.GearDescriptionCatch);
        Pick("GearPicker", "All");

        // Tapping the largest delivery opens the log behind that record, AnaLogB.
        Tap(page, "LargestDelivery_Tapped");
        Assert.Equal(big.GUID, Assert.IsType<LogEntryPage>(Current).vm.LogEntryVar.GUID);
        Go("..");

        // A window from tomorrow to the day after; after applying it, the assert expects no log to
        // be analyzed and no deliveries counted.
        Main(() => page.FindByName<DatePicker>("StartDatePicker").Date = DateTime.Today.AddDays(1));
        Main(() => page.FindByName<DatePicker>("EndDatePicker").Date = DateTime.Today.AddDays(2));
        Tap(page, "ApplyDateFilter_Clicked");
        Assert.Equal((0, 0), (vm.LogsAnalyzed, vm.TotalDeliveries));
        Go("..");
    }

    [Fact]
    public void Nearest_station_distance_is_flat_earth_nautical_miles_and_a_missing_point_is_far()
    {
        var distance = BrideZa.ViewModels.EditLogEntryPageViewModel.DistanceInKnots;
        // One degree of latitude counts as 60 nautical miles.
        Assert.Equal(60.0, distance(new Mapsui.MPoint(-158, 58), new Mapsui.MPoint(-158, 59)));
        Assert.Equal(30.0, distance(new Mapsui.MPoint(-158, 60), new Mapsui.MPoint(-157, 60))); // cos 60° halves a degree of longitude
        // A null point gives this fixed large distance, so a station without a point is never the
        // nearest one.
        Assert.Equal(21598.3, distance(null, new Mapsui.MPoint(-158, 59)));
    }
}
