/*
 * Lists the view model's waypoints and reloads them each time the page appears. A tap sends the
 * tapped waypoint as JSON in the edit page's route query, and toggling any switch writes every
 * waypoint back to the data store.
 */
using BrideZa.ViewModels;
using BrideZa.Models;
using Syncfusion.Maui.Sliders;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls;
using BruTile;
using BruTile.Predefined;
using BruTile.Wmts;
using Mapsui.UI.Maui.Extensions;
using Mapsui.Projections;
using System.Text.Json;
using System;

namespace BrideZa.Views;

public partial class ViewWaypointsPage : ContentPage
{
	private ViewWaypointsViewModel vm;
	public ViewWaypointsPage()
	{
		InitializeComponent();

		BindingContext = vm = new ViewWaypointsViewModel();
	}

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        vm.LoadWaypoints();
    }

    private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
    {
        string serialisedData = System.Text.Json.JsonSerializer.Serialize((e as TappedEventArgs).Parameter as Waypoint);
        // Escaping keeps quotes, ampersands and braces in the JSON from breaking the query string.
        await Shell.Current.GoToAsync($"./EditWaypointPage?waypoint={Uri.EscapeDataString(serialisedData)}");
    }

    private void Switch_Toggled(object sender, ToggledEventArgs e)
    {
        // This saves the whole list, not only the toggled item.
        foreach (var waypoint in vm.Waypoints)
        {
            vm.SqlDataStore.UpdateWaypoint(waypoint);
        }
    }
}
