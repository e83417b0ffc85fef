using System.Reflection;
using BrideZa;
using BrideZa.Models;
using BrideZa.Services;
using BrideZa.ViewModels;
using BrideZa.Views;
using DrasaRo.Platform;
using Microsoft.Extensions.DependencyInjection;
using Mapsui.UI.Maui;

namespace DrasaRo.Tests;

/// <summary>The Navigation tab's offline overlays and district grid.</summary>
public partial class NavigationJobsTests
{
    static string MapsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrideZa");

    SQLite.SQLiteConnection Db() => new(Path.Combine(app.Home, "MySQLite.db3"));

    // the user leaves the Navigation tab and comes back: the map's OnAppearing checks and loads the overlays
    void Reappear()
    {
        var shell = (Shell)app.Phone.Window.Page;
        app.Phone.Loop.Run(() => shell.GoToAsync("//LogList")).GetAwaiter().GetResult();
        app.Phone.Loop.Run(() => shell.GoToAsync("//MapPage")).GetAwaiter().GetResult();
    }

    // the map's own overlay check (run 2 s after it appears, and after a base map change), without its delay
    void CheckOverlays(bool showErrors)
        => app.Phone.Loop.Run(() => typeof(MapPage).GetMethod("CheckforOverlays", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Map, [showErrors, false]));

    bool Layer(string name) => app.Phone.Loop.Run(() => Find<ChartMapView>("mapView").Map.Layers.Any(l => l.Name == name && (l.Tag as string) == "CustomMap"));

    // a downloaded overlay's file in the maps folder, as the download leaves it
    void Downloaded(string file)
    {
        Directory.CreateDirectory(MapsFolder);
        using var http = new HttpClient();
        File.WriteAllBytes(Path.Combine(MapsFolder, file), http.GetByteArrayAsync(app.ServerUrl + "/custom_overlay.mbtiles").GetAwaiter().GetResult());
    }

    [Fact]
    public void Downloaded_overlay_marked_to_show_is_a_layer_on_the_map()
    {
        var file = $"navlayers-{Guid.NewGuid():N}.mbtiles";
        Downloaded(file);
        var store = app.Phone.MauiApp.Services.GetRequiredService<ISQLiteDatastore>();
        var row = new MBTileMaps { Name = "navlayers overlay", FileName = file, Downloaded = true, LoadOnMap = true, MapOpacity = 60 };
        store.AddMap(row).GetAwaiter().GetResult(); // the row the Offline Maps tab keeps for a downloaded map
        try
        {
            Reappear();
            Assert.True(Until(() => Layer(file), 20));
            var layers = app.Phone.Loop.Run(() => Find<ChartMapView>("mapView").Map.Layers.ToList());
            Assert.Equal(0.6, ((Mapsui.Layers.BaseLayer)layers.Single(l => l.Name == file)).Opacity, 3); // MapOpacity 60 (%)
            Assert.Single(layers, l => l.Name == "Polygons"); // the tender transit zone, once however often overlays load
            row.LoadOnMap = false; // switched off on the Offline Maps tab
            store.UpdateMap(row).GetAwaiter().GetResult();
            Reappear();
            Assert.True(Until(() => !Layer(file), 20));
        }
        finally
        {
            store.DeleteMap(row).GetAwaiter().GetResult();
            File.Delete(Path.Combine(MapsFolder, file));
        }
    }

    [Fact]
    public void Missing_overlay_file_offers_redownload_or_clear_and_clear_removes_it()
    {
        using var db = Db();
        var kept = db.Table<MBTileMaps>().ToList(); // "Clear" removes every downloaded map; put the others back afterwards
        var vm = app.Phone.Loop.Run(() => (MapViewModel)Map.BindingContext);
        var row = new MBTileMaps { Name = "navlayers missing", FileName = $"navlayers-missing-{Guid.NewGuid():N}.mbtiles", Downloaded = true, LoadOnMap = true };
        Downloaded(row.FileName);
        db.Insert(row);
        var seen = new List<Dialog>();
        var answer = app.Phone.Answer;
        app.Phone.Answer = d => { lock (seen) seen.Add(d); return answer(d); };
        try
        {
            Reappear();
            Assert.True(Until(() => Layer(row.FileName), 20)); // shown on the map
            File.Delete(Path.Combine(MapsFolder, row.FileName));
            app.Phone.Answers.Enqueue("Clear overlay settings");
            Reappear();
            Assert.True(Until(() => db.Find<MBTileMaps>(row.LocalId) == null, 20));
            var sheet = seen.First(d => d.Title == "Overlay Error");
            Assert.Contains("Try redownloading navlayers missing", sheet.Buttons);
        }
        finally
        {
            app.Phone.Answer = answer;
            vm.settings.CurrentOverlay = "";
            db.Delete<MBTileMaps>(row.LocalId);
            File.Delete(Path.Combine(MapsFolder, row.FileName));
            foreach (var map in kept)
                db.InsertOrReplace(map);
            App.RefreshMapOverlays = true; // as the Offline Maps tab flags a change: the put-back overlays are loaded again
            CheckOverlays(false);
            Assert.True(Until(() => !App.RefreshMapOverlays));
        }
    }

    IEnumerable<Polygon> Cells() => app.Phone.Loop.Run(() => Find<ChartMapView>("mapView").Drawables.OfType<Polygon>().Where(d => (d.Tag as string) == "GridLine").ToList());

    static Mapsui.Styles.LabelStyle CellLabel(Polygon cell) => cell.Feature.Styles.OfType<Mapsui.Styles.LabelStyle>().Single();

    // the map as it is once it has appeared: OnAppearing makes its settings the app's, which the grid reads
    MapViewModel Shown()
    {
        var vm = app.Phone.Loop.Run(() => (MapViewModel)Map.BindingContext);
        if (!ReferenceEquals(App.AppSettings, vm.settings))
            Reappear();
        Assert.True(Until(() => ReferenceEquals(App.AppSettings, vm.settings)));
        return vm;
    }

    void Choose(string district) => app.Phone.Loop.Run(() => Find<Picker>("GridPicker").SelectedItem = district);

    void Search(string label, string color)
    {
        var vm = app.Phone.Loop.Run(() => (MapViewModel)Map.BindingContext);
        vm.SearchGridLabel = label;
        vm.SearchGridColor = color;
        app.Phone.Loop.Run(() => ((IButtonController)Map.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Search Grid")).SendClicked());
    }

    // the cell's centre (corners 0 and 2) in map coordinates, where the search centres the map
    static Mapsui.MPoint Centre(Polygon cell)
    {
        Mapsui.MPoint a = cell.Positions[0].ToMapsui(), b = cell.Positions[2].ToMapsui();
        return new((a.X + b.X) / 2, (a.Y + b.Y) / 2);
    }

    bool CentredOn(Polygon cell) => app.Phone.Loop.Run(() => Find<ChartMapView>("mapView").Map.Navigator.Center) is { } c
        && Math.Abs(c.X - Centre(cell).X) < 1 && Math.Abs(c.Y - Centre(cell).Y) < 1;

    [Fact]
    public void District_grid_draws_labelled_cells_inside_the_fence_and_search_centres_on_a_cell()
    {
        Shown();
        try
        {
            Choose("Nushagak");
            Assert.True(Until(() => Cells().Any()));
            var cells = Cells().ToList();
            foreach (var cell in cells)
            {
                var centre = new CoordinateSharp.Coordinate((cell.Positions[0].Latitude + cell.Positions[2].Latitude) / 2, (cell.Positions[0].Longitude + cell.Positions[2].Longitude) / 2);
                Assert.True(App.LocationSharing.NushGeoFence.IsPointInPolygon(centre));
            }
            var labels = cells.Select(c => CellLabel(c).Text).ToList();
            Assert.Equal(labels.Count, labels.Distinct().Count()); // column letter + row: one cell a label
            var target = cells[cells.Count / 2];
            Search($" {CellLabel(target).Text.ToLower()} ", null);
            Assert.True(Until(() => CentredOn(target)));
            Assert.False(Find<Label>("GridCellSearchWarningLabel").IsVisible);
        }
        finally
        {
            Choose("None");
        }
        Assert.Empty(Cells());
    }

    // the colour's name as grid search offers it (ColorListCodes holds alpha, blue, green, red)
    static string Colour(Polygon cell)
    {
        var c = CellLabel(cell).ForeColor;
        return App.LocationSharing.ColorListCodes.Single(k => k.Value == $"{c.A},{c.B},{c.G},{c.R}").Key;
    }

    // Settings' "Coded Grid" and "Display color label on grid" switches (the next switch), then back to the map
    void CodedGridSwitches(bool on)
    {
        var (shell, vm) = ((Shell)app.Phone.Window.Page, Shown());
        var settings = vm.settings;
        app.Phone.Loop.Run(() => shell.GoToAsync("SettingsPage")).GetAwaiter().GetResult();
        app.Phone.Loop.Run(() =>
        {
            var switches = shell.CurrentPage.GetVisualTreeDescendants().OfType<Switch>().ToList();
            var coded = switches.FindIndex(s => s.StyleId == "CodeGridSwitch");
            switches[coded].IsToggled = switches[coded + 1].IsToggled = on;
        });
        app.Phone.Loop.Run(() => shell.GoToAsync("..")).GetAwaiter().GetResult();
        Assert.True(Until(() => vm.settings != settings)); // the map reloads the saved settings on appearing
    }

    [Fact]
    public void Coded_grid_search_tells_same_numbered_cells_apart_by_colour()
    {
        Shown();
        Choose("Egegik");
        try
        {
            Assert.True(Until(() => Cells().Any()));
            CodedGridSwitches(true);
            // the map redraws its grid on coming back: each label is its colour and number
            Assert.True(Until(() => Cells().Any() && Cells().All(c => CellLabel(c).Text.StartsWith(Colour(c) + " ")), 20));
            // each colour counts from the same starting number, so a number is found in several colours
            var twins = Cells().GroupBy(c => CellLabel(c).Text.Split(' ')[1]).First(g => g.Select(Colour).Distinct().Count() > 1)
                .GroupBy(Colour).Select(g => g.First()).Take(2).ToList();
            foreach (var cell in twins)
            {
                Search(CellLabel(cell).Text.Split(' ')[1], Colour(cell));
                Assert.True(Until(() => CentredOn(cell)));
            }
            Search("999", Colour(twins[0]));
            Assert.True(Until(() => Find<Label>("GridCellSearchWarningLabel").IsVisible));
        }
        finally
        {
            CodedGridSwitches(false);
            Choose("None");
        }
    }
}
