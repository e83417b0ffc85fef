using BrideZa.Models;
using BrideZa.ViewModels;

namespace BrideZa.Views;

/// <summary>
/// The stored boundary lines. A tap opens one in EditBoundaryPage through App.BoundaryEdit; the
/// switch chooses whether it is drawn on the map.
/// </summary>
public class BoundaryListPage : ContentPage
{
    private readonly BoundaryList vm;

    public BoundaryListPage()
    {
        BindingContext = vm = new BoundaryList();
        this.SetBinding(TitleProperty, "Title");
        if (Application.Current != null && Application.Current.Resources.TryGetValue("PageBackgroundColor", out var pageBackground))
            BackgroundColor = (Color)pageBackground;

        var newItem = new ToolbarItem { Text = "New" };
        newItem.Clicked += NewBoundary_Clicked;
        ToolbarItems.Add(newItem);

        var list = new CollectionView
        {
            EmptyView = "No boundaries found",
            ItemTemplate = StoredItemRow.Template(Boundary_Tapped, LoadOnMap_Toggled)
        };
        list.SetBinding(ItemsView.ItemsSourceProperty, "Boundaries");
        Content = list;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Reloads on each appearance so edits made on EditBoundaryPage show up when returning.
        vm.LoadBoundaries();
    }

    private async void Boundary_Tapped(object sender, EventArgs e)
    {
        App.BoundaryEdit = (Boundaries)((TappedEventArgs)e).Parameter;
        await Shell.Current.GoToAsync("EditBoundaryPage?new=false");
    }

    private async void NewBoundary_Clicked(object sender, EventArgs e)
    {
        App.BoundaryEdit = new Boundaries { Name = "New Boundary", GUID = Guid.NewGuid().ToString() };
        await Shell.Current.GoToAsync("EditBoundaryPage?new=true");
    }

    private async void LoadOnMap_Toggled(object sender, ToggledEventArgs e)
    {
        // The TwoWay binding has already written LoadOnMap to the boundary of this row.
        if (((Switch)sender).BindingContext is Boundaries boundary)
        {
            await vm.SqlDataStore.UpdateBoundary(boundary);
        }
    }
}
