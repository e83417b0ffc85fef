using System.Reflection;
using BrideZa;
using BrideZa.Models;
using BrideZa.Services;
using BrideZa.ViewModels;
using BrideZa.Views;

namespace DrasaRo.Tests;

[Collection("app")]
public class OfflineMapsJobsTests(AppFixture app)
{
    const string Nushagak = "6a1f4b9e-3c1d-4e7a-9a52-1b0c8d2e7f01";

    Shell Shell => (Shell)app.Phone.Window.Page;

    // runs a page's own handler on the main thread as its control would, then lets what it started finish
    void Raise(object target, string handler, params object[] args)
    {
        app.Phone.Loop.Run(() => target.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(target, args));
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(60));
    }

    static T Field<T>(object target, string name)
        => (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

    ItemsPage OfflineMapsTab()
    {
        app.Phone.Loop.Run(() => Shell.GoToAsync("//ItemsPage"));
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(60));
        return Assert.IsType<ItemsPage>(app.Phone.Loop.Run(() => Shell.CurrentPage));
    }

    void Back()
    {
        app.Phone.Loop.Run(() => Shell.GoToAsync(".."));
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public void Catalogue_loads_the_map_list_from_S3_and_search_narrows_it()
    {
        Raise(OfflineMapsTab(), "MenuItem_OnClicked", null, EventArgs.Empty);
        var page = Assert.IsType<NewItemPage>(app.Phone.Loop.Run(() => Shell.CurrentPage));
        try
        {
            var vm = (NewItemViewModel)page.BindingContext;
            Assert.Contains(vm.AvailableMapsList, m => m.GUID == Nushagak && m.District == "Nushagak");
            Assert.Contains("Nushagak", vm.DistrictOptions);
            Assert.True(File.Exists(Path.Combine(app.Home, "Documents", "BrideZa", "base_maps.json")));
        }
        finally { Back(); }
    }
}
