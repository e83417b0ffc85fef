/*
 * Builds the route editor in code around a fresh EditRouteViewModel. Entries, a switch and a
 * colour picker bind to the route being edited. Two lists let waypoints be removed from the route
 * or added from the full set, and each button hands its row's Waypoint to the view model. Save,
 * Export and Delete come from the toolbar, and leaving the page saves again unless the deleted
 * field records that the route was deleted.
 */
using BrideZa.Models;
using BrideZa.ViewModels;

namespace BrideZa.Views;

/// <summary>
/// Edits a route: name, description, colour, map visibility and its waypoints in order. Shell
/// hands the "route" (JSON) and "isNew" (bool) query to the view model; leaving saves the route.
/// </summary>
public class EditRoutePage : ContentPage
{
    private readonly EditRouteViewModel vm;
    /// <summary>
    /// Set only after a confirmed delete; OnDisappearing reads it to skip the save on the way out.
    /// </summary>
    private bool deleted;

    public EditRoutePage()
    {
        BindingContext = vm = new EditRouteViewModel();
        this.SetBinding(TitleProperty, "Title");
        if (Application.Current != null && Application.Current.Resources.TryGetValue("PageBackgroundColor", out var pageBackground))
            BackgroundColor = (Color)pageBackground;

        var saveItem = new ToolbarItem { Text = "Save" };
        // The toolbar save calls SaveRoute without the argument that the save on leaving passes as
        // true.
        saveItem.Clicked += async (s, e) => await vm.SaveRoute();
        var exportItem = new ToolbarItem { Text = "Export" };
        exportItem.Clicked += (s, e) => vm.ExportGeoJson();
        var deleteItem = new ToolbarItem { Text = "Delete" };
        deleteItem.Clicked += Delete_Clicked;
        ToolbarItems.Add(saveItem);
        ToolbarItems.Add(exportItem);
        ToolbarItems.Add(deleteItem);

        var nameEntry = new Entry { Placeholder = "Name" };
        nameEntry.SetBinding(Entry.TextProperty, "RouteEdit.Name");
        var descriptionEntry = new Entry { Placeholder = "Description" };
        descriptionEntry.SetBinding(Entry.TextProperty, "RouteEdit.Description");
        var loadOnMap = new Switch { HorizontalOptions = LayoutOptions.EndAndExpand };
        loadOnMap.SetBinding(Switch.IsToggledProperty, "RouteEdit.LoadOnMap");
        var colorPicker = new Picker { Title = "Line color" };
        colorPicker.SetBinding(Picker.ItemsSourceProperty, "ColorNames");
        // TwoWay, so a name chosen from ColorNames is written back to SelectedColorName on the
        // view model.
        colorPicker.SetBinding(Picker.SelectedItemProperty, new Binding("SelectedColorName", BindingMode.TwoWay));

        var routeWaypoints = new CollectionView
        {
            EmptyView = "No waypoints in this route",
            ItemTemplate = new DataTemplate(() =>
            {
                var name = new Label { VerticalOptions = LayoutOptions.Center };
                name.SetBinding(Label.TextProperty, "Name");
                var remove = new Button { Text = "Remove", HorizontalOptions = LayoutOptions.EndAndExpand };
                // The CommandParameter is bound to the whole row item, so the shared Clicked
                // handler can tell which Waypoint was pressed; the cast requires every item in
                // WaypointList to be a Waypoint.
                remove.SetBinding(Button.CommandParameterProperty, ".");
                remove.Clicked += (s, e) => vm.RemoveRouteWaypoints((Waypoint)((Button)s).CommandParameter);
                return new StackLayout { Orientation = StackOrientation.Horizontal, Padding = 5, Children = { name, remove } };
            })
        };
        routeWaypoints.SetBinding(ItemsView.ItemsSourceProperty, "WaypointList");

        var allWaypoints = new CollectionView
        {
            ItemTemplate = new DataTemplate(() =>
            {
                var name = new Label { VerticalOptions = LayoutOptions.Center };
                name.SetBinding(Label.TextProperty, "Name");
                var add = new Button { Text = "Add", HorizontalOptions = LayoutOptions.EndAndExpand };
                add.SetBinding(Button.CommandParameterProperty, ".");
                add.Clicked += (s, e) => vm.AddRouteWaypoints((Waypoint)((Button)s).CommandParameter);
                return new StackLayout { Orientation = StackOrientation.Horizontal, Padding = 5, Children = { name, add } };
            })
        };
        allWaypoints.SetBinding(ItemsView.ItemsSourceProperty, "AllWaypoints");

        Content = new ScrollView
        {
            Content = new StackLayout
            {
                Padding = 10,
                Children =
                {
                    nameEntry,
                    descriptionEntry,
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { new Label { Text = "Display on map", VerticalOptions = LayoutOptions.Center }, loadOnMap } },
                    colorPicker,
                    new Label { Text = "Route waypoints", FontSize = 18 },
                    routeWaypoints,
                    new Label { Text = "All waypoints", FontSize = 18 },
                    allWaypoints,
                }
            }
        };
    }

    /// <summary>
    /// Because this is async void, it returns before SaveRoute completes, so navigation carries on
    /// while the save is still running.
    /// </summary>
    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        // A deleted route is not saved back on the way out.
        if (!deleted)
            await vm.SaveRoute(true);
    }

    private async void Delete_Clicked(object sender, EventArgs e)
    {
        // DisplayAlert yields true only for the Delete button; Cancel leaves the route untouched.
        if (await DisplayAlert("Delete Route", "Delete this route?", "Delete", "Cancel"))
        {
            await vm.Delete();
            // The flag is set before navigating back because GoToAsync("..") raises
            // OnDisappearing, which would otherwise save the route that was just deleted.
            deleted = true;
            await Shell.Current.GoToAsync("..");
        }
    }
}
