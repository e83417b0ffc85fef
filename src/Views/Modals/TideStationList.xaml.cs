/*
 * Shows the view model's tide stations, reloads them as the search text changes, and on a tap
 * opens the tide view with the tapped station passed as JSON in the query string.
 */
namespace BrideZa.Views.Modals;

public partial class TideStationList : ContentPage
{
    private ViewModels.ModalViewModels.TideStationModalViewModel vm;

    public TideStationList()
	{
		InitializeComponent();
        BindingContext = vm = new ViewModels.ModalViewModels.TideStationModalViewModel();
        SearchBar.Text = vm.DefaultSearch;
    }

    private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
    {
        // The tap's parameter must be a NoaaTideStations object, or the cast throws.
        var param = System.Text.Json.JsonSerializer.Serialize((Models.NoaaTideStations)((TappedEventArgs)e).Parameter);

        await Shell.Current.GoToAsync($"./TideViewModal?NoaaTideStation={param}");
    }

    private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A null text value is passed as an empty string.
        vm.LoadStations(e.NewTextValue ?? "");
    }
}
