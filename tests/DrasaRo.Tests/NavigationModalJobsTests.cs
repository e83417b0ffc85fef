using System.Reflection;
using BrideZa;
using BrideZa.Models;
using BrideZa.Services;
using Microsoft.Extensions.DependencyInjection;
using BrideZa.ViewModels.ModalViewModels;
using BrideZa.Views;
using BrideZa.Views.Modals;

namespace DrasaRo.Tests;

[Collection("app")]
public class NavigationModalJobsTests(AppFixture app)
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>Calls a page's own (private) handler on the main thread, then waits until the loop is idle.</summary>
    void Call(object target, string method, params object[] args)
    {
        app.Phone.Loop.Run(() => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, args));
        app.Phone.Loop.WaitIdle(Wait);
    }

    T Field<T>(object target, string name) => app.Phone.Loop.Run(() =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target));

    bool Until(Func<bool> ok)
    {
        for (var end = DateTime.UtcNow + Wait; DateTime.UtcNow < end; Thread.Sleep(200))
            if (app.Phone.Loop.Run(ok)) return true;
        return false;
    }

    Page Current => app.Phone.Loop.Run(() => Shell.Current.CurrentPage);

    void Back()
    {
        app.Phone.Loop.Run(() => Shell.Current.GoToAsync(".."));
        app.Phone.Loop.WaitIdle(Wait);
    }

    ISQLiteDatastore Db => app.Phone.MauiApp.Services.GetRequiredService<ISQLiteDatastore>();

    /// <summary>Polls off the main thread (for the datastore's async calls).</summary>
    static bool Soon(Func<bool> ok)
    {
        for (var end = DateTime.UtcNow + Wait; DateTime.UtcNow < end; Thread.Sleep(200))
            if (ok()) return true;
        return false;
    }

    [Fact]
    public void Tides_nearest_stations_open_the_days_highs_and_lows()
    {
        var map = app.Phone.Loop.Run(() => (MapPage)Shell.Current.CurrentPage);
        Assert.True(Soon(() => Db.GetTideStations().Result?.Count() >= 4)); // stations came from the tides server at start

        Call(map, "LoadTideSelection", new Mapsui.UI.Maui.Position(59.0, -158.75));
        var list = Field<CollectionView>(map, "TideStationList");
        var stations = app.Phone.Loop.Run(() => ((IEnumerable<NoaaTideStations>)list.ItemsSource).ToList());
        Assert.Equal(["Dillingham, Nushagak River", "Clarks Point, Nushagak Bay"], stations.Select(s => s.name));
        Assert.InRange(stations[0].Distance, 8, 10); // nautical miles, nearest first

        Call(map, "TapGestureRecognizer_Tapped", null, new TappedEventArgs(stations[0]));
        var vm = (TideViewModalViewModel)app.Phone.Loop.Run(() => Current.BindingContext);
        Assert.True(Until(() => vm.TideData.Count() >= 3 && vm.TideChartData.Count > 0));
        Assert.Equal("Dillingham, Nushagak River", vm.Station.name);
        Assert.All(vm.TideData, p => Assert.InRange(p.t.Date, DateTime.Today, DateTime.Today.AddDays(1)));
        Assert.InRange(vm.TideHeight, vm.TideData.Min(p => p.v), vm.TideData.Max(p => p.v));
        Back();
    }
}
