/*
 * Code-behind for a map list page that shows grouped map overlays, lets the user search, filter,
 * toggle, prioritise and set opacity on each map, and starts recommendation downloads. On first
 * appearance the view model loads maps on a background task, and later appearances only refresh
 * them. Download-manager events, view-model property changes and control events all end in
 * RefreshCollectionView, which rebinds the collection to vm.MapGroup on the main thread. _cts is
 * shared by loading and filtering and is renewed on each appearance. Per-map edits are written
 * back through vm.UpdateMapAsync and raise App.RefreshMapOverlays.
 */
using System.Text.Json;
using Syncfusion.Maui.PdfViewer;
using BrideZa.Models;
using BrideZa.ViewModels;
using Syncfusion.Maui.Chat;
using BrideZa.Services;
using BrideZa.Services.AWSServices;
using CsvHelper;
using Plugin.InAppBilling;
using System.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace BrideZa.Views;

public partial class ItemsPage : ContentPage
{
    private readonly ItemsViewModel vm;
    private readonly IAWSInterface _awsService;
    private readonly IDownloadManagerService _downloadManager;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set on the first OnAppearing, so the full load runs once per page instance and later
    /// appearances take the lighter refresh path.
    /// </summary>
    private bool _isInitialized = false;
    private ISQLiteDatastore _datastore;
    /// <summary>
    /// Cleared on appearing and set on disappearing; the download handlers check it so they don't
    /// touch the UI while the page is off screen.
    /// </summary>
    private bool _disposed = false;
    /// <summary>
    /// Renewed on each keystroke so that the token of the previous search is cancelled and only the
    /// newest text reaches the view model.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    /// <summary>
    /// Holds the latest slider value per map while it is dragged, keyed by map instance, so only
    /// one value per map is saved when the drag ends.
    /// </summary>
    private readonly Dictionary<MBTileMaps, double> _pendingOpacityUpdates = new();
    private CancellationTokenSource? _opacityUpdateCts;

    public ItemsPage(ISQLiteDatastore datastore, IAWSInterface awsService, IDownloadManagerService downloadManager)
    {
        _awsService = awsService;
        _downloadManager = downloadManager;
        // The XAML names these two templates as static resources; they are built by the page's
        // pieces, so they go in before the XAML is read.
        Resources.Add("MapDataTemplate", CreateMapItemTemplate());
        Resources.Add("RecommendationDataTemplate", LoadDataTemplate());
        InitializeComponent();
        MapCollection.GroupHeaderTemplate = CreateItemHeaderTemplate();
        _datastore = datastore;
        // The view model is created after InitializeComponent, so the XAML bindings resolve once
        // BindingContext is set here.
        BindingContext = vm = new ItemsViewModel(_datastore, _awsService);
        
        vm.PropertyChanged += OnViewModelPropertyChanged;
        
        // Subscribe to download events
        _downloadManager.DownloadProgressChanged += (s, e) => OnDownloadProgressChanged(null, e);
        _downloadManager.DownloadCompleted += (s, e) => OnDownloadCompleted(null, e);
        _downloadManager.DownloadError += (s, e) => OnDownloadError(null, e);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // OnDisappearing sets this flag, so it has to be cleared again or download events would be
        // ignored after the user comes back to the page.
        _disposed = false;
        
        // Cancel any ongoing operations
        _cts?.Cancel();
        _cts = new CancellationTokenSource();

        // Load maps asynchronously
        if (!_isInitialized)
        {
            _isInitialized = true;
            // Loading runs off the UI thread and is not awaited, so the page appears at once;
            // LoadDataAsync moves back to the main thread before it touches the view.
            _ = Task.Run(async () => await LoadDataAsync(_cts.Token));
        }
        else
        {
            // If already initialized, just refresh the collection view
            await RefreshMapsAsync();
        }

        // Show notification if needed
        ShowNewMapsNotificationIfNeeded();

        // Show download status if there are active downloads
        UpdateDownloadStatusIndicators();

        // Show recommendations popup if needed
        if (App.LoadRecomendationsPopUp)
        {
            App.LoadRecomendationsPopUp = false;
            // The flag is cleared before the popup is shown, so the popup opens on one appearance
            // only, and opacity starts at 0 so the fade is visible.
            RecommendationsMenuView.IsVisible = true;
            RecommendationsMenuView.Opacity = 0;
            await RecommendationsMenuView.FadeTo(1, 250);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Cancel any ongoing operations when page disappears
        _cts?.Cancel();

        try
        {
            _disposed = true;
        }
        catch (Exception ex)
        {
        }

        // Hide popups
        popupMenuView.IsVisible = false;
        RecommendationsMenuView.IsVisible = false;
        NotificatationMenu.IsVisible = false;
    }

    #region Download Event Handlers

    /// <summary>
    /// Download progress can arrive on any thread, so the refresh is posted to the main thread and
    /// both _disposed and IsLoaded are checked again there, because the page may have gone away
    /// between posting and running.
    /// </summary>
    private void OnDownloadProgressChanged(App sender, DownloadProgressEventArgs e)
    {
        try
        {
            if (e == null || _disposed) return;

            // Update UI on main thread
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (!_disposed && this.IsLoaded)
                    {
                        // Force refresh of map collection to show progress
                        RefreshCollectionView();
                    }
                }
                catch (Exception ex)
                {
                }
            });
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Only successful downloads trigger a reload of the maps, so the finished map shows its new
    /// status; failed ones leave the list as it is.
    /// </summary>
    private void OnDownloadCompleted(App sender, DownloadCompletedEventArgs e)
    {
        try
        {
            if (e == null || _disposed) return;

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    if (e.Success && !_disposed && this.IsLoaded)
                    {
                        // Refresh the collection to show updated map status
                        await RefreshMapsAsync();
                    }
                }
                catch (Exception ex)
                {
                }
            });
        }
        catch (Exception ex)
        {
        }
    }

    private void OnDownloadError(App sender, DownloadErrorEventArgs e)
    {
        try
        {
            if (e == null || _disposed) return;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                }
                catch (Exception ex)
                {
                }
            });
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Counts only entries whose status is Downloading, so queued or other entries give no toast.
    /// For example, 3 active entries with 2 downloading show a toast for 2 maps.
    /// </summary>
    private void UpdateDownloadStatusIndicators()
    {
        try
        {
            var activeDownloads = _downloadManager.GetActiveDownloads();
            
            if (activeDownloads.Any())
            {
                // Show status bar indication that downloads are happening
                var downloadingCount = activeDownloads.Count(d => d.Status == DownloadStatus.Downloading);
                if (downloadingCount > 0)
                {
                    App.ShowToast($"📥 {downloadingCount} maps downloading...");
                }
            }
        }
        catch (Exception ex)
        {
        }
    }

    #endregion

    #region Data Loading Methods

    /// <summary>
    /// If cancellation happens during or right after loading, the refresh is skipped, so a page
    /// that has already disappeared is not rebound.
    /// </summary>
    private async Task LoadDataAsync(CancellationToken cancellationToken)
    {
        try
        {
            await vm.LoadMapsAsync(cancellationToken: cancellationToken);
            
            // Update UI on main thread
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    RefreshCollectionView();
                }
            });
        }
        catch (OperationCanceledException)
        {
            // Ignore cancellation
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// The source is set to null first because assigning the same MapGroup instance again would not
    /// be seen as a change, and the view would keep showing stale items.
    /// </summary>
    private void RefreshCollectionView()
    {
        MapCollection.ItemsSource = null;
        MapCollection.ItemsSource = vm.MapGroup;
    }

    private async Task RefreshMapsAsync()
    {
        try
        {
            await vm.RefreshMapsAsync();
            RefreshCollectionView();
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// The timer callback returns false, so it fires once and hides the banner 5 seconds after it
    /// is shown.
    /// </summary>
    private void ShowNewMapsNotificationIfNeeded()
    {
        if (App.NewMapsAdded.Count > 0)
        {
            vm.NewMapsString = $"{App.NewMapsAdded.Count} New maps available";
            NotificatationMenu.IsVisible = true;
            
            // Hide notification after 5 seconds
            Device.StartTimer(TimeSpan.FromSeconds(5), () =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    NotificatationMenu.IsVisible = false;
                });
                return false;
            });
        }
    }

    /// <summary>
    /// MapGroup can be replaced while loading runs on the background task, so the rebind is posted
    /// to the main thread.
    /// </summary>
    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(vm.MapGroup))
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                RefreshCollectionView();
            });
        }
    }

    #endregion

    #region Search and Filter Methods

    /// <summary>
    /// This handler debounces typing. Each keystroke cancels the previous token, so a pending 300
    /// ms delay throws OperationCanceledException and its search is dropped. Typing "abc" quickly
    /// searches only "abc".
    /// </summary>
    private async void searchBar_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Cancel previous search
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();

        string searchText = e.NewTextValue;
        
        try
        {
            // Add a small delay to avoid searching on every keystroke
            await Task.Delay(300, _searchCts.Token);
            await vm.SearchMapsAsync(searchText, _searchCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Ignore cancellation
        }
    }

    /// <summary>
    /// The map comes from the switch's binding context. The database write is not awaited, so the
    /// UI does not wait for it, and App.RefreshMapOverlays is raised for other code that reads it.
    /// </summary>
    private void CheckBox_CheckedChanged(object sender, ToggledEventArgs e)
    {
        if (sender is Switch switchControl)
        {
            var map = switchControl.BindingContext as MBTileMaps;
            if (map != null)
            {
                map.LoadOnMap = e.Value;
                // Update the map in the database asynchronously
                vm.UpdateMapAsync(map).ConfigureAwait(false);
                App.RefreshMapOverlays = true;
            }
        }
    }

    /// <summary>
    /// Nothing is saved while the slider moves; each value overwrites the last one for that map,
    /// and Slider_DragCompleted applies it.
    /// </summary>
    private void OpacitySlider_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        if (sender is Slider slider)
        {
            var map = slider.BindingContext as MBTileMaps;
            if (map != null)
            {
                // Store the pending update instead of applying immediately
                _pendingOpacityUpdates[map] = e.NewValue;
            }
        }
    }

    /// <summary>
    /// A new drag end cancels the delay of the previous one. That earlier save is then skipped, but
    /// its opacity value has already been set on the map.
    /// </summary>
    private async void Slider_DragCompleted(object sender, EventArgs e)
    {
        if (sender is Slider slider && slider.BindingContext is MBTileMaps map)
        {
            // Cancel any pending opacity update
            _opacityUpdateCts?.Cancel();
            _opacityUpdateCts = new CancellationTokenSource();

            // Check if we have a pending update for this map
            if (_pendingOpacityUpdates.TryGetValue(map, out var newOpacity))
            {
                // Apply the opacity change
                map.MapOpacity = Math.Ceiling(newOpacity);
                
                // Remove from pending updates
                _pendingOpacityUpdates.Remove(map);
                
                try
                {
                    // Small delay to ensure UI is ready
                    await Task.Delay(100, _opacityUpdateCts.Token);

                    // Save to database
                    await vm.UpdateMapAsync(map);
                    App.RefreshMapOverlays = true;
                }
                catch (OperationCanceledException)
                {
                    // Ignore cancellation
                }
            }
        }
    }

    private void FilterMenu_Clicked(object sender, EventArgs e)
    {
        if (popupMenuView.IsVisible)
        {
            HideFilterMenu();
        }
        else
        {
            ShowFilterMenu();
        }
    }

    private void ShowFilterMenu()
    {
        InitializeFilterValues();
        popupMenuView.Opacity = 0;
        popupMenuView.IsVisible = true;
        popupMenuView.FadeTo(1, 250);
    }

    private void HideFilterMenu()
    {
        // ContinueWith can run off the UI thread, so hiding the view is posted back to the main
        // thread after the fade ends.
        popupMenuView.FadeTo(0, 250).ContinueWith(_ =>
            MainThread.BeginInvokeOnMainThread(() => popupMenuView.IsVisible = false));
    }

    /// <summary>
    /// Copies the view model's current filters into the pickers. A district not found in
    /// DistrictOptions gives index -1, and the picker keeps its selection.
    /// </summary>
    private void InitializeFilterValues()
    {
        if (districtPicker != null && vm.DistrictFilter != null)
        {
            var index = vm.DistrictOptions.IndexOf(vm.DistrictFilter);
            if (index >= 0) districtPicker.SelectedIndex = index;
        }

        if (fromDatePicker != null)
        {
            fromDatePicker.Date = vm.FromDate;
        }
        
        if (toDatePicker != null)
        {
            toDatePicker.Date = vm.ToDate;
        }

        // Initialize tide range controls
        UpdateTideRangeLabels();
    }

    private void UpdateTideRangeLabels()
    {
        // Update the available range label
        if (availableRangeLabel != null)
        {
            availableRangeLabel.Text = $"Available range: {vm.MinAvailableTideHeight:F1} m - {vm.MaxAvailableTideHeight:F1} m";
        }
        
        // Update the selected range label
        if (tideRangeValueLabel != null)
        {
            tideRangeValueLabel.Text = $"Range: {vm.MinTideHeightFilter:F1} m - {vm.MaxTideHeightFilter:F1} m";
        }
    }

    /// <summary>
    /// Copies the picker values into the view model, then applies them with the page token. If a
    /// picker has no date, .Value throws and the error alert is shown.
    /// </summary>
    private async void ApplyFilters_Clicked(object sender, EventArgs e)
    {
        try
        {
            // District filter
            if (districtPicker?.SelectedItem != null)
            {
                vm.DistrictFilter = districtPicker.SelectedItem.ToString();
            }

            // Date filters
            if (fromDatePicker != null)
            {
                vm.FromDate = fromDatePicker.Date.Value;
            }
            
            if (toDatePicker != null)
            {
                vm.ToDate = toDatePicker.Date.Value;
            }

            vm.FiltersApplied = true;
            HideFilterMenu();
            await vm.ApplyFiltersAsync(_cts.Token);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Failed to apply filters", "OK");
        }
    }

    /// <summary>
    /// The reset values are copied back into the controls before the menu closes, so the menu shows
    /// the defaults the next time it opens.
    /// </summary>
    private async void ResetFilters_Clicked(object sender, EventArgs e)
    {
        vm.ResetFilters();
        InitializeFilterValues();
        HideFilterMenu();
        await vm.ApplyFiltersAsync(_cts.Token);
    }

    // Time Period Button Handlers
    private void TimePeriod_6Months_Clicked(object sender, EventArgs e)
    {
        SetTimePeriod(DateTime.Now.AddMonths(-6), sender as Button);
    }

    private void TimePeriod_1Year_Clicked(object sender, EventArgs e)
    {
        SetTimePeriod(DateTime.Now.AddYears(-1), sender as Button);
    }

    private void TimePeriod_2Years_Clicked(object sender, EventArgs e)
    {
        SetTimePeriod(DateTime.Now.AddYears(-2), sender as Button);
    }

    private void TimePeriod_5Years_Clicked(object sender, EventArgs e)
    {
        SetTimePeriod(DateTime.Now.AddYears(-5), sender as Button);
    }

    /// <summary>
    /// Sets the range to end now and start at fromDate. The highlight comes after the dates are
    /// set, so if setting them raises DatePicker_DateSelected and clears the highlights, this call
    /// paints the chosen button again.
    /// </summary>
    private void SetTimePeriod(DateTime fromDate, Button selectedButton)
    {
        if (fromDatePicker != null && toDatePicker != null)
        {
            // Set the date range
            toDatePicker.Date = DateTime.Now;
            fromDatePicker.Date = fromDate;
            
            // Visual feedback - reset all buttons to default color, highlight selected
            HighlightSelectedTimePeriodButton(selectedButton);
        }
    }

    private void HighlightSelectedTimePeriodButton(Button? selectedButton)
    {
        // Only buttons that share the chosen button's Grid are reset; if its parent is not a Grid,
        // nothing changes.
        if (selectedButton?.Parent is Grid grid)
        {
            // Reset all buttons to default color
            foreach (var child in grid.Children.OfType<Button>())
            {
                child.BackgroundColor = Color.FromArgb("#505050");
                child.TextColor = Colors.White;
            }
            
            // Highlight the selected button
            selectedButton.BackgroundColor = Color.FromArgb("#207080");
            selectedButton.TextColor = Colors.White;
        }
    }

    #endregion

    #region Action Methods

    /// <summary>
    /// IsBusy guards against a second tap starting a second navigation while the first is still
    /// running.
    /// </summary>
    private async void MenuItem_OnClicked(object sender, EventArgs e)
    {
        if (IsBusy) return;

        try
        {
            IsBusy = true;
            await Shell.Current.GoToAsync($"./{nameof(NewItemPage)}");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Failed to navigate", "OK");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Entry_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is Entry entry)
        {
            // The map is taken from ReturnCommandParameter, not from the binding context.
            var map = entry.ReturnCommandParameter as MBTileMaps;
            if (map != null)
            {
                // Text that is not a whole number, including an empty field, is reverted to the
                // stored priority; "3a" turns back into the previous value, so the field can't be
                // left blank.
                if (int.TryParse(entry.Text, out var priority))
                {
                    map.Priority = priority;
                    // Update in database asynchronously
                    vm.UpdateMapAsync(map).ConfigureAwait(false);
                    App.RefreshMapOverlays = true;
                }
                else
                {
                    entry.Text = map.Priority.ToString();
                }
            }
        }
    }

    private void TideRangeSlider_OnValueChanged(object sender, Syncfusion.Maui.Sliders.RangeSliderValueChangedEventArgs e)
    {
        // Update the range labels when slider changes
        UpdateTideRangeLabels();
    }

    /// <summary>
    /// Keeps from ≤ to by moving the picker the user did not touch. With to on March 1 and from set
    /// to April 1, to becomes April 1. If that assignment raises this handler again, both dates are
    /// equal and the branch is not taken.
    /// </summary>
    private void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
    {
        // Ensure 'from' date is not after 'to' date
        if (fromDatePicker != null && toDatePicker != null)
        {
            if (fromDatePicker.Date > toDatePicker.Date)
            {
                if (sender == fromDatePicker)
                {
                    toDatePicker.Date = fromDatePicker.Date;
                }
                else
                {
                    fromDatePicker.Date = toDatePicker.Date;
                }
            }
            
            // Clear button highlights when manually changing dates
            ClearTimePeriodButtonHighlights();
        }
    }

    private void ClearTimePeriodButtonHighlights()
    {
        // Clear highlights when user manually selects dates
        var timePeriodGrid = this.FindByName<Grid>("timePeriodGrid");
        if (timePeriodGrid != null)
        {
            foreach (var child in timePeriodGrid.Children.OfType<Button>())
            {
                child.BackgroundColor = Color.FromArgb("#505050");
                child.TextColor = Colors.White;
            }
        }
    }

    private async void LoadRecomendations_Clicked(object sender, EventArgs e)
    {
        RecommendationsMenuView.Opacity = 0;
        RecommendationsMenuView.IsVisible = true;
        await RecommendationsMenuView.FadeTo(1, 250);
    }

    private async void CloseRecommendations_Tapped(object sender, EventArgs e)
    {
        await RecommendationsMenuView.FadeTo(0, 250);
        RecommendationsMenuView.IsVisible = false;
    }

    private async void ConfigureRecommendation_Clicked(object sender, EventArgs e)
    {
        if (sender is Button button && button.CommandParameter is MapRecommendationLists recommendation)
        {
            await LoadRecommendationAsync(recommendation);
        }
    }

    /// <summary>
    /// Asks for confirmation first; declining returns before anything changes.
    /// </summary>
    private async Task LoadRecommendationAsync(MapRecommendationLists recommendation)
    {
        bool result = await DisplayAlert("Load Recommendations", 
            $"Would you like to load the {recommendation.Name} overlays?", "Yes", "Cancel");

        if (!result) return;

        try
        {
            IsBusy = true;
            
            // Hide the recommendations popup
            CloseRecommendations_Tapped(this, EventArgs.Empty);
            
            // Show immediate feedback
            App.ShowToast($"Loading {recommendation.Name} recommendations...");
            
            // Run the recommendation download in the background, then refresh
            await Task.Run(async () => await _downloadManager.StartRecommendationDownload(recommendation));
            
            App.RefreshMapOverlays = true;
            await RefreshMapsAsync();
            
            App.ShowToast($"✅ {recommendation.Name} recommendations loaded!");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Failed to load recommendations: {ex.Message}", "OK");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async void CancelDownloads_Clicked(object sender, EventArgs e)
    {
        var result = await DisplayAlert("Cancel Downloads", 
            "Are you sure you want to cancel all active downloads?", "Yes", "No");
        
        if (result)
        {
            await _downloadManager.CancelAllDownloads();
            App.ShowToast("All downloads cancelled");
        }
    }

    private void HelpButton_Clicked(object sender, System.EventArgs e)
    {
        if (sender is Button button)
        {
            // The CommandParameter string picks which help text is shown; any other value does
            // nothing.
            var button_string = button.CommandParameter?.ToString();
            if (button_string == "PriorityHelp")
            {
                DisplayAlert("Priority Help", App.ConstantsVar.PriorityHelp, "Ok");
            }
            else if (button_string == "TransparencyHelp")
            {   
                DisplayAlert("Transparency", App.ConstantsVar.TransparencyHelp, "Ok");
            }
        }
    }

    #endregion

    private void DistrictPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Expander content is built the first time it opens and only if it is empty; later expansions
    /// reuse the content already built for that map.
    /// </summary>
    private void Expander_ExpandedChanged(object sender, CommunityToolkit.Maui.Core.ExpandedChangedEventArgs e)
    {
        if (sender is CommunityToolkit.Maui.Views.Expander expander && e.IsExpanded)
        {
            // Check if the content is empty and load it if needed
            if (expander.Content is ContentView contentView && contentView.Content == null)
            {
                contentView.Content = CreateExpanderContent(expander.BindingContext as MBTileMaps);
            }
        }
    }
}
