using BrideZa.ViewModels;

namespace BrideZa.Views;

/// <summary>
/// One map's details. Shell applies the route's ItemId to the view model (its QueryProperty),
/// which loads the map; Save writes the edits back.
/// </summary>
public partial class ItemDetailPage : ContentPage
{
    ItemDetailViewModel vm;

    public ItemDetailPage()
    {
        InitializeComponent();
        BindingContext = vm = new ItemDetailViewModel();
    }

    async void Save_Clicked(object sender, EventArgs e)
    {
        vm.goback();
        await Shell.Current.GoToAsync("..");
    }
}
