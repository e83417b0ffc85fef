/*
 * Checks what app start leaves in the shared "app" fixture. The settings table holds one row, with
 * Id 1, and that row is loaded into App.AppSettings. The shell shows four tabs and has created
 * MapPage for the first. The system waypoint and the boundary arrive after start, so the second
 * test polls the database every 200 ms for up to 30 s.
 */
using BrideZa;
using BrideZa.Models;
using BrideZa.Views;
using Microsoft.Maui.Controls;

namespace DrasaRo.Tests;

[Collection("app")]
public class StartTests(AppFixture app)
{
    [Fact]
    public void Start_creates_the_settings_row_and_shows_the_map_tab()
    {
        using var db = new SQLite.SQLiteConnection(Path.Combine(app.Home, "MySQLite.db3"));
        Assert.Equal(1, db.Table<Settings>().Count());
        var shell = Assert.IsType<AppShell>(app.Phone.Window.Page);
        Assert.Equal(["Navigation", "Offline Maps", "Logs", "Tools"], shell.Items[0].Items.Select(tab => tab.Title));
        Assert.IsType<MapPage>(((IShellContentController)shell.Items[0].Items[0].CurrentItem).Page); // the first tab, created at start
        Assert.Equal(1, App.AppSettings.Id); // OnStart loaded the settings row
    }

    [Fact]
    public void Start_stores_the_app_managed_boundaries_and_system_waypoints_from_S3()
    {
        using var db = new SQLite.SQLiteConnection(Path.Combine(app.Home, "MySQLite.db3"));
        const string line = "6f0c2a8e-1b7d-4e43-9a51-0d2f5c1e7a10";
        // The loop has an empty body and ends once both rows exist or the time runs out; Single
        // then fails if the waypoint or the boundary is still missing or duplicated.
        for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end
            && (db.Table<Waypoint>().Count(w => w.WayPointType == "SystemCreated") == 0 || db.Table<Boundaries>().Count(b => b.GUID == line) == 0); Thread.Sleep(200)) { }
        Assert.Equal("Clarks Point dock", db.Table<Waypoint>().Single(w => w.WayPointType == "SystemCreated").Name);
        Assert.Equal("Nushagak", db.Table<Boundaries>().Single(b => b.GUID == line).District);
    }
}
