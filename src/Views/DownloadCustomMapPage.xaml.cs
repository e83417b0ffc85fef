/*
 * Binds the page to a new view model and forwards a click to its file lookup.
 */
using BrideZa.ViewModels;

namespace BrideZa.Views;

public partial class DownloadCustomMapPage : ContentPage
{
    public DownloadCustomMapPage()
    {
        InitializeComponent();
        // Kept in vm so clicks reach the bound instance.
        this.BindingContext = vm = new DownloadCustomMapViewModel();
    }

    DownloadCustomMapViewModel vm;

    void LocalLocalFile_Clicked(object sender, EventArgs e)
    {
        vm.FindLocalFile();
    }
}
