/*
 * Keeps the page's view mode in step with the screen: the view model recomputes it on
 * construction, on each appearance and on every main display change while the page is shown.
 */
using BrideZa.ViewModels;
using System.IO.Compression;
using Syncfusion.Maui.ListView;
using Microsoft.Maui.Devices;
using BrideZa.Models;
using Microsoft.Maui.ApplicationModel;

namespace BrideZa.Views;

public partial class NewItemPage : ContentPage
{
    /// <summary>
    /// Null when the binding context is another type; every caller then skips the update.
    /// </summary>
    private NewMapPageViewModel ViewModel => BindingContext as NewMapPageViewModel;

    public NewItemPage()
    {
        InitializeComponent();

        // 1. Initialize the View Mode immediately based on screen width
        ViewModel?.InitializeViewMode();

    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Catches display changes that happened while the page was hidden and unsubscribed.
        ViewModel?.InitializeViewMode();

        // 2. Listen for Rotation or Resizing
        DeviceDisplay.Current.MainDisplayInfoChanged += OnMainDisplayInfoChanged;
    }

    protected override void OnDisappearing()
    {
        // Pairs with the subscription in OnAppearing, so handlers don't pile up across repeated
        // appearances.
        DeviceDisplay.Current.MainDisplayInfoChanged -= OnMainDisplayInfoChanged;
        base.OnDisappearing();
    }

    private void OnMainDisplayInfoChanged(object sender, DisplayInfoChangedEventArgs e)
    {
        ViewModel?.InitializeViewMode();
    }
}
