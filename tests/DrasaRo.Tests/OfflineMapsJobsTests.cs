/*
 * Drives the Offline Maps tab, Available Maps and the custom-overlay pages the way a user would.
 * Each step invokes a page handler or command on the phone's main loop and waits for the loop to
 * go idle, then the test checks the maps folder and the app's SQLite database. Helpers navigate
 * through the shell, and Dispose returns to the map tab so each test starts from the same place.
 * Tests share one app through the "app" collection, so a downloaded map and its row can outlive a
 * test; EnsureDownloaded and the NotifiedDownloadList removal allow for that.
 */
using System.Reflection;
using BrideZa;
using BrideZa.Models;
using BrideZa.ViewModels;
using BrideZa.Views;

namespace DrasaRo.Tests;

[Collection("app")]
public class OfflineMapsJobsTests(AppFixture app) : IDisposable
{
    /// <summary>
    /// GUID of the catalogue map that the tests download, search for and edit; database rows are
    /// looked up by it.
    /// </summary>
    const string Nushagak = "6a1f4b9e-3c1d-4e7a-9a52-1b0c8d2e7f01";

    Shell Shell => (Shell)app.Phone.Window.Page;

    // runs a page's own handler on the main thread as its control would, then lets what it started finish
    void Raise(object target, string handler, params object[] args)
    {
        // Non-public instance methods are included because page handlers are usually private; if
        // the name is misspelt, GetMethod returns null and the Invoke throws.
        app.Phone.Loop.Run(() => target.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(target, args));
        // Work the handler started, such as navigation or awaited downloads, must finish before
        // anything is asserted; this limit is 60 s, against Back's 30 s.
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(60));
    }

    void Exec(System.Windows.Input.ICommand command, object parameter)
    {
        app.Phone.Loop.Run(() => command.Execute(parameter));
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// Reads a private instance field, such as a named control on a page; the cast throws if the
    /// field holds another type.
    /// </summary>
    static T Field<T>(object target, string name)
        => (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

    ItemsPage OfflineMapsTab()
    {
        app.Phone.Loop.Run(() => Shell.GoToAsync("//ItemsPage"));
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(60));
        // CurrentPage is read on the loop because the shell belongs to the main thread; IsType
        // fails if navigation did not land on ItemsPage.
        return Assert.IsType<ItemsPage>(app.Phone.Loop.Run(() => Shell.CurrentPage));
    }

    void Back()
    {
        // ".." pops only the top page of the current stack.
        app.Phone.Loop.Run(() => Shell.GoToAsync(".."));
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(30));
    }

    // back on the Navigation tab, where the app starts
    public void Dispose()
    {
        // The absolute route resets to the map tab whatever pages were pushed.
        app.Phone.Loop.Run(() => Shell.GoToAsync("//MapPage"));
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(30));
    }

    // the alerts and action sheets shown while f runs (one-button alerts come through the phone's log), answered as before
    List<string> Dialogs(Action f)
    {
        var seen = new List<string>();
        // The earlier callbacks are captured so the wrappers still forward to them: dialogs are
        // answered as before and log lines still reach the old log.
        var (answer, log) = (app.Phone.Answer, app.Phone.Log);
        // The lock is needed because the callbacks may run on another thread while the list is
        // being filled.
        app.Phone.Answer = d => { lock (seen) seen.Add(d.ToString()); return answer(d); };
        app.Phone.Log = t => { lock (seen) seen.Add(t); log?.Invoke(t); };
        try { f(); }
        finally { (app.Phone.Answer, app.Phone.Log) = (answer, log); }
        return seen;
    }

    /// <summary>
    /// Downloaded .mbtiles files and base_maps.json are written here.
    /// </summary>
    static string MapsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrideZa");

    MBTileMaps Row(string guid)
    {
        // A fresh connection on each call reads the row as stored now; it returns null when no row
        // has the GUID.
        using var db = new SQLite.SQLiteConnection(Path.Combine(app.Home, "MySQLite.db3"));
        return db.Table<MBTileMaps>().FirstOrDefault(m => m.GUID == guid);
    }

    // Available Maps as the tab's "+" opens it; the page is popped after use
    void OnAvailableMaps(Action<NewItemPage, NewItemViewModel> use)
    {
        // Calling the tab's "+" handler with a null sender pushes NewItemPage.
        Raise(OfflineMapsTab(), "MenuItem_OnClicked", null, EventArgs.Empty);
        var page = Assert.IsType<NewItemPage>(app.Phone.Loop.Run(() => Shell.CurrentPage));
        // The page is popped in finally even when an assertion inside use fails, so the next test
        // starts from the tab.
        try { use(page, (NewItemViewModel)page.BindingContext); }
        finally { Back(); }
    }

    // the catalogue map downloaded through Available Maps (once per run)
    void EnsureDownloaded() => OnAvailableMaps((page, vm) =>
    {
        // A missing row gives null and counts as not downloaded, so the download runs; a row
        // already marked Downloaded skips it.
        if (Row(Nushagak)?.Downloaded != true)
            Exec(vm.DownloadMapClicked, vm.AvailableMapsList.First(m => m.GUID == Nushagak));
    });

    [Fact]
    public void Catalogue_loads_the_map_list_from_S3_and_search_narrows_it() => OnAvailableMaps((page, vm) =>
    {
        Assert.Contains(vm.AvailableMapsList, m => m.GUID == Nushagak && m.District == "Nushagak");
        Assert.Contains("Nushagak", vm.DistrictOptions);
        Assert.True(File.Exists(Path.Combine(MapsFolder, "base_maps.json")));
        Assert.NotNull(Row(Nushagak));

        // The new text, the second argument, matches no map, so the list empties.
        Raise(page, "SearchBar_TextChanged", null, new TextChangedEventArgs("", "no such map"));
        Assert.Empty(vm.AvailableMapsList);
        var none = Field<Label>(page, "NoResultsLabel");
        Assert.Equal("No maps found matching your search", none.Text);
        // Walks up the parents while each one is a VisualElement, because a hidden container would
        // hide the label even when its own IsVisible is true.
        for (Element e = none; e is VisualElement v; e = e.Parent)
            Assert.True(v.IsVisible); // shown, and so is what holds it
        Exec(vm.RefreshAndDownloadCommand, null); // the toolbar's Refresh reloads the list
        Assert.Single(vm.AvailableMapsList, m => m.GUID == Nushagak);
        // Single also proves that the map is listed only once for this search.
        Raise(page, "SearchBar_TextChanged", null, new TextChangedEventArgs("", "Bristol"));
        Assert.Single(vm.AvailableMapsList, m => m.GUID == Nushagak);
    });

    [Fact]
    public void Download_writes_the_map_marks_it_shown_and_says_so()
    {
        var said = new List<string>();
        EventHandler<Notification> listen = (s, n) => said.Add(n.Message);
        App.NotificationHandler += listen;
        App.NotifiedDownloadList.Remove(Nushagak); // a map is announced once a run; another test may have downloaded it
        try
        {
            OnAvailableMaps((page, vm) =>
            {
                var map = vm.AvailableMapsList.First(m => m.GUID == Nushagak);
                Exec(vm.DownloadMapClicked, map);
                // Single fails if the map got more than one progress row.
                var done = vm.StatusEvents.Single(e => e.MapFile.GUID == Nushagak); // its progress row
                // Builds the row that the status list would draw: the ListView is the second child
                // of StatusSection's StackLayout, and the template's second Grid child holds the
                // percentage.
                var cell = (ViewCell)((ListView)((StackLayout)Field<Frame>(page, "StatusSection").Content).Children[1]).ItemTemplate.CreateContent();
                cell.BindingContext = done;
                Assert.StartsWith("100", ((Label)((Grid)cell.View).Children[1]).Text);
                // finished: its row offers no Stop, and it can be downloaded again
                Assert.Empty(Dialogs(() => { Exec(vm.TapCommand, done); Exec(vm.DownloadMapClicked, map); }));
            });
        }
        finally { App.NotificationHandler -= listen; }
        // Length > 0 rejects an empty file left by a failed write.
        Assert.True(new FileInfo(Path.Combine(MapsFolder, "nushagak_overlay.mbtiles")).Length > 0);
        var row = Row(Nushagak);
        Assert.True(row.Downloaded && row.LoadOnMap);
        // This text can only appear because the GUID was removed from NotifiedDownloadList before
        // the download.
        Assert.Contains("Nushagak Bay overlay Saved Successfully", said);
    }

    [Fact]
    public void A_failed_download_can_be_started_again()
    {
        var failed = 0;
        // The prefix match is needed because each missing file name carries a fresh GUID.
        EventHandler<ApplicationLogEntry> listen = (s, e) => { if (e.Name.StartsWith("Download failed: bridezaavailablemaps/available_maps/missing-")) failed++; };
        App.ApplicationLogHandler += listen;
        List<string> alerts;
        try
        {
            alerts = Dialogs(() => OnAvailableMaps((page, vm) =>
            {
                // A fresh GUID and file name mean no row or file exists for this map, so the
                // download has to fail.
                var missing = new MBTileMaps { GUID = Guid.NewGuid().ToString(), Name = "Missing", FileName = $"missing-{Guid.NewGuid():N}.mbtiles" };
                Exec(vm.DownloadMapClicked, missing);
                // The second click on the same object checks that a failed download does not block
                // a retry.
                Exec(vm.DownloadMapClicked, missing);
            }));
        }
        finally { App.ApplicationLogHandler -= listen; }
        // Exactly 2 failures, one for each click.
        Assert.Equal(2, failed);
        Assert.Equal(2, alerts.Count(d => d.StartsWith("alert on AppShell: Map Downloader"))); // each failure is told
    }

    /// <summary>
    /// Flattens the grouped MapGroup into one list of maps.
    /// </summary>
    static List<MBTileMaps> Listed(ItemsPage tab) => ((ItemsViewModel)tab.BindingContext).MapGroup.SelectMany(g => g).ToList();

    // a custom overlay typed on DownloadCustomMapPage (Available Maps' "Local Map" button); the page pops back to the tab
    ItemsPage CustomOverlay(string name)
    {
        Raise(OfflineMapsTab(), "MenuItem_OnClicked", null, EventArgs.Empty);
        // The current page is Available Maps, which the "+" handler pushed.
        Raise(app.Phone.Loop.Run(() => Shell.CurrentPage), "LocalMapButtonClicked", null, EventArgs.Empty);
        var page = Assert.IsType<DownloadCustomMapPage>(app.Phone.Loop.Run(() => Shell.CurrentPage));
        var vm = (DownloadCustomMapViewModel)page.BindingContext;
        vm.Name = name;
        // The file name is appended to whatever URL the page starts with.
        vm.URL += "custom_overlay.mbtiles";
        vm.Description = "typed in a test";
        Exec(vm.LoadMapCommand, null);
        // LoadMapCommand has to pop back to the tab; IsType fails if the page stayed.
        return Assert.IsType<ItemsPage>(app.Phone.Loop.Run(() => Shell.CurrentPage));
    }

    [Fact]
    public void Custom_overlay_downloads_from_a_typed_URL_and_is_listed()
    {
        // A random suffix keeps the name unique among rows left by earlier tests.
        var name = "Custom " + Guid.NewGuid().ToString("N")[..6];
        var tab = CustomOverlay(name);
        Assert.True(new FileInfo(Path.Combine(MapsFolder, "custom_overlay.mbtiles")).Length > 0);
        Assert.Contains(Listed(tab), m => m.Name == name && m.FileName == "custom_overlay.mbtiles");

        // A new temp folder and a unique name mean the picked file is not yet in the maps folder.
        var picked = Path.Combine(Directory.CreateTempSubdirectory().FullName, $"picked-{Guid.NewGuid():N}.mbtiles");
        File.Copy(Path.Combine(MapsFolder, "custom_overlay.mbtiles"), picked);
        Raise(tab, "MenuItem_OnClicked", null, EventArgs.Empty);
        Raise(app.Phone.Loop.Run(() => Shell.CurrentPage), "LocalMapButtonClicked", null, EventArgs.Empty);
        // The path is queued before the tap because the phone's file picker returns the next
        // queued path.
        app.Phone.Picks.Enqueue(picked);
        Raise(app.Phone.Loop.Run(() => Shell.CurrentPage), "LocalLocalFile_Clicked", null, EventArgs.Empty);
        // Comparing the bytes proves the pick was copied into the maps folder under its own file
        // name.
        Assert.Equal(File.ReadAllBytes(picked), File.ReadAllBytes(Path.Combine(MapsFolder, Path.GetFileName(picked))));
        // The two Backs pop DownloadCustomMapPage and then NewItemPage.
        Back();
        Back();
        Assert.Contains(Listed(OfflineMapsTab()), m => m.FileName == Path.GetFileName(picked));
    }

    [Fact]
    public void Local_overlays_are_listed_searched_and_their_settings_saved()
    {
        // The map has to be on the phone before the tab lists it.
        EnsureDownloaded();
        var tab = OfflineMapsTab();
        var vm = (ItemsViewModel)tab.BindingContext;
        Assert.Contains(vm.MapGroup, g => g.Name == "Bristol Bay" && g.Any(m => m.GUID == Nushagak));
        // This page's handler is spelt with a lower-case "s", unlike the one on Available Maps.
        Raise(tab, "searchBar_TextChanged", null, new TextChangedEventArgs("", "no such map"));
        Assert.Empty(vm.MapGroup);
        Raise(tab, "searchBar_TextChanged", null, new TextChangedEventArgs("", "Nushagak"));
        var map = Listed(tab).Single(m => m.GUID == Nushagak);

        Raise(tab, "CheckBox_CheckedChanged", new Switch { BindingContext = map }, new ToggledEventArgs(false));
        Raise(tab, "Entry_TextChanged", new Entry { ReturnCommandParameter = map, Text = "7" }, new TextChangedEventArgs("", "7"));
        var slider = new Slider { BindingContext = map };
        // The new value is 55.2, and the row below stores 56; the drag's end is raised as well, as
        // after a real drag.
        Raise(tab, "OpacitySlider_ValueChanged", slider, new ValueChangedEventArgs(40, 55.2));
        Raise(tab, "Slider_DragCompleted", slider, EventArgs.Empty);
        var row = Row(Nushagak);
        Assert.False(row.LoadOnMap);
        Assert.Equal(7, row.Priority);
        Assert.Equal(56, row.MapOpacity);
        // Turns the map back on and clears the search so later tests see the tab as it was.
        Raise(tab, "CheckBox_CheckedChanged", new Switch { BindingContext = map }, new ToggledEventArgs(true));
        Raise(tab, "searchBar_TextChanged", null, new TextChangedEventArgs("Nushagak", ""));
    }

    [Fact]
    public void Map_details_save_the_opacity_and_delete_the_map_file_and_row()
    {
        var name = "Detail " + Guid.NewGuid().ToString("N")[..6];
        var tab = CustomOverlay(name);
        var itemsVm = (ItemsViewModel)tab.BindingContext;
        // Taps the map in the tab's list and returns the detail page's view model; it is called
        // again for the delete.
        ItemDetailViewModel Open()
        {
            Exec(itemsVm.ItemTapped, Listed(tab).Single(m => m.Name == name));
            return (ItemDetailViewModel)Assert.IsType<ItemDetailPage>(app.Phone.Loop.Run(() => Shell.CurrentPage)).BindingContext;
        }
        var vm = Open();
        Assert.Equal(name, vm.Text);
        var detail = (ContentPage)app.Phone.Loop.Run(() => Shell.CurrentPage);
        // The page holds one Slider; at 100 the stored opacity below is 99.
        app.Phone.Loop.Run(() => ((StackLayout)detail.Content).Children.OfType<Slider>().Single().Value = 100); // opacity slider to the end
        Raise(detail, "Save_Clicked", null, EventArgs.Empty);
        using var db = new SQLite.SQLiteConnection(Path.Combine(app.Home, "MySQLite.db3"));
        Assert.Equal(99, db.Find<MBTileMaps>(vm.Id).MapOpacity);

        vm = Open();
        // The "Yes" answers the delete confirmation.
        app.Phone.Answers.Enqueue("Yes");
        Exec(vm.DeleteMapCommand, null);
        Assert.Null(db.Find<MBTileMaps>(vm.Id));
        Assert.False(File.Exists(Path.Combine(MapsFolder, "custom_overlay.mbtiles")));
        // Deleting leaves the detail page and returns to the tab.
        Assert.IsType<ItemsPage>(app.Phone.Loop.Run(() => Shell.CurrentPage));
    }

    [Fact]
    public void Preview_comes_from_S3_and_the_image_viewer_shows_it() => OnAvailableMaps((page, vm) =>
    {
        var preview = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LargePreview_nushagak_overlay_preview.png");
        Raise(page, "RefreshButton_Clicked", null, EventArgs.Empty);
        // Polls for up to 20 s because the file may arrive after the loop goes idle.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(preview), TimeSpan.FromSeconds(20)));
        // The first four bytes are checked against the start of the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(preview)[..4]);

        // The tap passes only the file name; the viewer's source is expected to be the full path.
        Raise(page, "Image_Tapped", null, new TappedEventArgs("LargePreview_nushagak_overlay_preview.png"));
        var viewer = Assert.IsType<BrideZa.Views.Modals.ImageViewer>(app.Phone.Loop.Run(() => Shell.CurrentPage));
        Assert.Equal(preview, Assert.IsType<FileImageSource>(Field<Image>(viewer, "ViewedImage").Source).File);
        Assert.Equal("Map Preview", viewer.Title);
        Back();
    });

    [Fact]
    public void Catalogue_filters_narrow_by_district_capture_date_and_tide_and_reset_restores() => OnAvailableMaps((page, vm) =>
    {
        // Applies a filter change, reloads, and reports whether the map survives; the argument
        // array holds one null, because a bare null would be passed as the whole params array.
        bool Shown(Action set)
        {
            set();
            Raise(page, "LoadMapsAsync", new object[] { null });
            return vm.AvailableMapsList.Any(m => m.GUID == Nushagak);
        }
        // FiltersApplied is turned on before any filter value is set; ResetFilters_Clicked turns
        // it back off.
        vm.FiltersApplied = true;
        Assert.True(Shown(() => { })); // a map without a capture date counts as taken a year before it was stored
        // Counted as captured about a year before it was stored, the map falls before a FromDate
        // six months back; two years back admits it, until the district "Elsewhere" excludes it.
        Assert.False(Shown(() => vm.FromDate = DateTime.Now.AddMonths(-6)));
        Assert.False(Shown(() => { vm.FromDate = DateTime.Now.AddYears(-2); vm.DistrictFilter = "Elsewhere"; }));
        Assert.True(Shown(() => vm.DistrictFilter = "Nushagak"));
        // FromDate and the Nushagak district stay set, so only the tide minimum removes the map
        // here.
        Assert.False(Shown(() => vm.MinTideHeightFilter = 1));
        Raise(page, "ResetFilters_Clicked", null, EventArgs.Empty);
        Assert.False(vm.FiltersApplied);
        Assert.Contains(vm.AvailableMapsList, m => m.GUID == Nushagak);
    });

    void Recommend(ItemsPage tab, MapRecommendationLists set)
    {
        // The answer is queued before the tap, for the confirmation the handler shows.
        app.Phone.Answers.Enqueue("Yes");
        Raise(tab, "ConfigureRecommendation_Clicked", new Button { CommandParameter = set }, EventArgs.Empty);
    }

    [Fact]
    public void Recommendations_download_and_turn_on_their_maps_and_switch_every_map()
    {
        EnsureDownloaded();
        var file = Path.Combine(MapsFolder, "nushagak_overlay.mbtiles");
        using var db = new SQLite.SQLiteConnection(Path.Combine(app.Home, "MySQLite.db3"));
        // Clears the row's flags and, with the file deleted next, the recommendation has to
        // download the map again.
        db.Execute("UPDATE MBTileMaps SET Downloaded = 0, LoadOnMap = 0 WHERE GUID = ?", Nushagak); // as on a phone without it
        File.Delete(file);
        var tab = OfflineMapsTab();
        var offered = ((ItemsViewModel)tab.BindingContext).MapRecommendations;

        var set = offered.Single(r => r.MapConfigurations.Any(m => m.GUID == Nushagak));
        Recommend(tab, set);
        // Polls the row for up to 30 s because the recommendation's work can go on after the loop
        // goes idle.
        Assert.True(SpinWait.SpinUntil(() => Row(Nushagak).LoadOnMap, TimeSpan.FromSeconds(30)));
        var row = Row(Nushagak);
        Assert.True(row.Downloaded && File.Exists(file));
        // The row's opacity and priority have to match the set's first configuration.
        Assert.Equal((set.MapConfigurations[0].MapOpacity, set.MapConfigurations[0].Priority), (row.MapOpacity, row.Priority));
        // Applying the set also changes the base map style in the first Settings row.
        Assert.Equal("NOAA", db.Table<Settings>().First().BaseMapStyle);

        Recommend(tab, offered.Single(r => r.Name == "Disable All"));
        Assert.DoesNotContain(Listed(tab), m => m.LoadOnMap); // the list is refreshed once the work is done
        Recommend(tab, offered.Single(r => r.Name == "Enable All"));
        // Enable All turns every listed map on, including maps other tests added.
        Assert.All(Listed(tab), m => Assert.True(m.LoadOnMap));
    }
}
