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
}
