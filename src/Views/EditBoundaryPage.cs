/*
 * Builds the boundary editor in code and binds it to a fresh EditBoundaryViewModel. The name and
 * description entries write straight into the view model's boundary, and each point row's name,
 * latitude and longitude entries write straight into that point. The page's appearing and
 * disappearing events drive the view model's load and save, so the page itself holds no boundary
 * data.
 */
using BrideZa.ViewModels;

namespace BrideZa.Views;

/// <summary>
/// Edits the boundary in App.BoundaryEdit: its name, description and points. The view model
/// copies the points on appearing and saves them when the page closes.
/// </summary>
public class EditBoundaryPage : ContentPage
{
    private readonly EditBoundaryViewModel vm;

    public EditBoundaryPage()
    {
        BindingContext = vm = new EditBoundaryViewModel();
        this.SetBinding(TitleProperty, "boundary.Name");
        if (Application.Current != null && Application.Current.Resources.TryGetValue("PageBackgroundColor", out var pageBackground))
            BackgroundColor = (Color)pageBackground;

        var nameEntry = new Entry { Placeholder = "Name" };
        nameEntry.SetBinding(Entry.TextProperty, "boundary.Name");
        var descriptionEntry = new Entry { Placeholder = "Description" };
        descriptionEntry.SetBinding(Entry.TextProperty, "boundary.Description");

        var addPoint = new Button { Text = "Add Point" };
        addPoint.Clicked += (s, e) => vm.AddPointClickedVM();

        var points = new CollectionView
        {
            EmptyView = "No points",
            ItemTemplate = new DataTemplate(() =>
            {
                var name = new Entry { Placeholder = "Name" };
                name.SetBinding(Entry.TextProperty, "Name");
                var lat = new Entry { Placeholder = "Latitude" };
                lat.SetBinding(Entry.TextProperty, "Lat");
                var lng = new Entry { Placeholder = "Longitude" };
                lng.SetBinding(Entry.TextProperty, "Lng");
                return new StackLayout { Padding = 5, Children = { name, lat, lng } };
            })
        };
        // Binding paths are case-sensitive, so "points" and "boundary.Name" must match the view
        // model's member names exactly; a mismatch leaves the list or entry silently empty.
        points.SetBinding(ItemsView.ItemsSourceProperty, "points");

        Content = new StackLayout
        {
            Padding = 10,
            Children = { nameEntry, descriptionEntry, addPoint, points }
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        vm.OnLoad();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // OnDisappearing also fires when another page is pushed over this one, not only on going
        // back, so OnExit can run more than once for one edit.
        vm.OnExit();
    }
}
