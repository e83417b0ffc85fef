using BrideZa.Models;
using BrideZa.Services;
using Newtonsoft.Json;

namespace BrideZa.Views;

/// <summary>
/// The stored routes. A tap opens one in EditRoutePage; the switch chooses whether it is drawn on
/// the map.
/// </summary>
public class RoutesList : ContentPage
{
    public ISQLiteDatastore SqlDataStore { get; } = Application.Current.Handler.MauiContext.Services.GetService<ISQLiteDatastore>();

    private readonly CollectionView routeList;

    public RoutesList()
    {
        Title = "Routes";
        if (Application.Current.Resources.TryGetValue("PageBackgroundColor", out var pageBackground))
            BackgroundColor = (Color)pageBackground;

        var newItem = new ToolbarItem { Text = "New" };
        newItem.Clicked += NewRoute_Clicked;
        ToolbarItems.Add(newItem);

        routeList = new CollectionView
        {
            EmptyView = "No routes found",
            ItemTemplate = StoredItemRow.Template(Route_Tapped, LoadOnMap_Toggled)
        };
        Content = routeList;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Reloads on each appearance so edits made on EditRoutePage show up when returning.
        routeList.ItemsSource = (await SqlDataStore.GetRoutes()).ToList();
    }

    private async void Route_Tapped(object sender, EventArgs e)
    {
        var route = (Route)((TappedEventArgs)e).Parameter;
        // EditRouteViewModel reads "isNew" only as a bool object, so it goes in a dictionary
        // rather than the query string.
        await Shell.Current.GoToAsync("EditRoutePage", new Dictionary<string, object>
        {
            { "route", JsonConvert.SerializeObject(route) },
            { "isNew", false },
        });
    }

    private async void NewRoute_Clicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("EditRoutePage", new Dictionary<string, object> { { "isNew", true } });
    }

    private async void LoadOnMap_Toggled(object sender, ToggledEventArgs e)
    {
        if (((Switch)sender).BindingContext is Route route)
        {
            await SqlDataStore.UpdateRoute(route);
        }
    }
}
