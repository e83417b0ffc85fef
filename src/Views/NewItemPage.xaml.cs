/*
 * Loads, searches, filters and refreshes a list of maps held by NewItemViewModel, which the
 * constructor builds from the datastore and AWS interface and sets as the binding context.
 * Appearing runs LoadPage, which calls LoadMapsAsync and, when no maps come back,
 * RefreshAndDownloadMaps followed by a second load. Search text changes, filter apply and reset,
 * and the refresh button all end in LoadMapsAsync, which calls MapsLoad and then binds
 * AvailableMapsList to the list. A status section is shown or hidden from the count of the view
 * model's StatusEvents, whose change handler is attached only while the page is on screen.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.ApplicationModel;
using System.Linq;
using BrideZa.Models;
using BrideZa.ViewModels;
using BrideZa.Services;
using BrideZa.Services.AWSServices;
using System.Timers;
using System;
using System.IO;
using System.Threading;
using Syncfusion.Maui.ListView;
using System.Threading.Tasks;
using System.Collections.Specialized;
using Color = Microsoft.Maui.Graphics.Color;
using TextAlignment = Microsoft.Maui.TextAlignment;

namespace BrideZa.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewItemPage : ContentPage
    {
        /// <summary>
        /// Built once per page and shared by every handler. The list's ItemsSource is re-read from
        /// its AvailableMapsList after each load.
        /// </summary>
        private readonly NewItemViewModel _viewModel;
        /// <summary>
        /// When set, OnDisappearing stops it, disposes it and sets it to null.
        /// </summary>
        private System.Timers.Timer _searchDebounceTimer;
        /// <summary>
        /// Latest search bar text. The delayed search reads this field rather than its own copy, so
        /// the newest text wins. Filter apply, filter reset and refresh also reuse it.
        /// </summary>
        private string _currentSearchText;
        private ISQLiteDatastore _datastore;
        private IAWSInterface _awsInterface;
        /// <summary>
        /// Guard against overlapping LoadPage runs. It is cleared only in LoadPage's finally block.
        /// </summary>
        private bool _isAppearing;
        /// <summary>
        /// True while a 250 ms status refresh is pending. Further collection changes inside that
        /// window fold into the pending refresh.
        /// </summary>
        private bool _isUpdatingStatus = false;
        /// <summary>
        /// A new source is made for each keystroke. Cancelling the previous one drops the earlier
        /// delayed search.
        /// </summary>
        private CancellationTokenSource _searchCancellationTokenSource;

        public NewItemPage(ISQLiteDatastore datastore, IAWSInterface awsInterface)
        {
            // Must run before ConfigureSfListView, because that method reads the named MapListView
            // control created here.
            InitializeComponent();
            _datastore = datastore;
            _awsInterface = awsInterface;
            _viewModel = new NewItemViewModel(_datastore, _awsInterface);
            BindingContext = _viewModel;

            // OnAppearing removes this handler and adds it again, so the page never holds two
            // subscriptions.
            _viewModel.StatusEvents.CollectionChanged += StatusEvents_CollectionChanged;
            ConfigureSfListView();
        }

        private void ListView_Loaded(object sender, ListViewLoadedEventArgs e)
        {
            // Starts every group collapsed once the list has loaded.
            MapListView.CollapseAll();
        }

        private void ConfigureSfListView()
        {
            try
            {
                // Returns without changes if the XAML list was not created.
                if (MapListView == null)
                    return;

                MapListView.AllowGroupExpandCollapse = true;
            }
            catch (Exception)
            {
            }
        }

        private void MapListView_GroupCollapsed(object sender, GroupExpandCollapseChangedEventArgs e)
        {
        }

        private void OnGroupHeaderTapped(object obj)
        {
        }

        /// <summary>
        /// On first appearance the constructor has already added the handler; the -= removes it and
        /// the += adds exactly one again.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.StatusEvents.CollectionChanged -= StatusEvents_CollectionChanged;
            _viewModel.StatusEvents.CollectionChanged += StatusEvents_CollectionChanged;
            // Re-reads the count at once, because changes made while the handler was detached were
            // never seen.
            UpdateStatusSectionVisibility();
            // Not awaited, so the page finishes appearing while the load continues.
            LoadPage();
        }

        private async void LoadPage()
        {
            // Returns early if a load is already in flight or the view model reports busy.
            if (_isAppearing || _viewModel.IsBusy)
                return;

            _isAppearing = true;

            try
            {
                // Show loading indicator first
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Hides the list and the empty-state controls until the load settles.
                    LoadingIndicator.IsRunning = true;
                    LoadingIndicator.IsVisible = true;
                    NoResultsLabel.IsVisible = false;
                    NoItemsRefreshButton.IsVisible = false;
                    MapListView.IsVisible = false;
                });

                // Reset search state at the start to ensure fresh load
                if (searchBar != null)
                    searchBar.Text = string.Empty;
                // First load with no search filter. If the search bar held text, clearing it also
                // raises TextChanged, which schedules its own delayed load.
                await LoadMapsAsync();

                // If we have no maps, do a full refresh/download
                if (_viewModel.AvailableMapsList?.Any() != true)
                {
                    // Shows a downloading message while the list is still empty.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        NoResultsLabel.Text = "Downloading maps data...";
                        NoResultsLabel.IsVisible = true;
                    });

                    // Runs the download on the thread pool and swallows its exceptions, so the
                    // second load still runs and shows the empty state.
                    await Task.Run(async () =>
                    {
                        try
                        {
                            await _viewModel.RefreshAndDownloadMaps();
                        }
                        catch (Exception)
                        {
                        }
                    });

                    // Load maps again after download
                    await LoadMapsAsync();
                }

                // Update UI based on final state
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Final state from the last load. With no maps it always shows the general
                    // refresh prompt, even if a search message was set before.
                    bool hasMaps = _viewModel.AvailableMapsList?.Any() == true;
                    MapListView.IsVisible = hasMaps;
                    NoResultsLabel.IsVisible = !hasMaps;
                    NoItemsRefreshButton.IsVisible = !hasMaps;

                    if (!hasMaps)
                    {
                        NoResultsLabel.Text = "No maps available. Please refresh.";
                    }
                });
            }
            catch (Exception ex)
            {
                // Only reached for exceptions outside the inner try; the finally block still
                // resets the indicator and the guard.
                await DisplayAlert("Error", "Failed to load maps. Please try again.", "OK");
            }
            finally
            {
                // Always hide loading indicator
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    LoadingIndicator.IsRunning = false;
                    LoadingIndicator.IsVisible = false;
                    // Cleared inside the posted action, so a LoadPage call that arrives before the
                    // main thread runs this action still returns early.
                    _isAppearing = false;
                });
            }
        }

        /// <summary>
        /// A null searchText loads without a filter. MapsLoad fills AvailableMapsList, and the
        /// result decides between the list and the empty state.
        /// </summary>
        private async Task LoadMapsAsync(string searchText = null)
        {
            try
            {
                // Show loading indicator before starting
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    LoadingIndicator.IsRunning = true;
                    LoadingIndicator.IsVisible = true;
                    NoResultsLabel.IsVisible = false;
                    NoItemsRefreshButton.IsVisible = false;
                    MapListView.IsVisible = false;
                });

                await _viewModel.MapsLoad(searchText);

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Reassigned after every load, so the list shows whatever collection MapsLoad
                    // left in place.
                    MapListView.ItemsSource = _viewModel.AvailableMapsList;

                    bool hasMaps = _viewModel.AvailableMapsList?.Any() == true;
                    MapListView.IsVisible = hasMaps;
                    NoResultsLabel.IsVisible = !hasMaps;
                    NoItemsRefreshButton.IsVisible = !hasMaps;

                    if (!hasMaps)
                    {
                        // For example, a search for "abc" with no results shows the no-match
                        // message, while a null or empty search shows the refresh prompt.
                        NoResultsLabel.Text = string.IsNullOrEmpty(searchText) ?
                            "No maps available. Please refresh." : "No maps found matching your search";
                    }
                });
            }
            catch (Exception)
            {
                // Posted to the main thread because the failure may surface on a background
                // continuation.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert("Error", "Failed to load maps. Please try again.", "OK");
                });
            }
            finally
            {
                // Always hide loading indicator when done
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Hides the indicator even when LoadPage called this method mid-sequence.
                    // LoadPage then shows the downloading label without a spinner.
                    LoadingIndicator.IsRunning = false;
                    LoadingIndicator.IsVisible = false;
                });
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            try
            {
                // Clean up timer
                if (_searchDebounceTimer != null)
                {
                    // Stopped before disposal so no elapsed event fires after the page leaves.
                    _searchDebounceTimer.Stop();
                    _searchDebounceTimer.Dispose();
                    _searchDebounceTimer = null;
                }

                // Reset filter panel state
                if (popupMenuView != null && popupMenuView.IsVisible)
                {
                    // Reset popup without animation since we're navigating away
                    popupMenuView.IsVisible = false;
                    // Opacity is set to 0 as well, so the next FilterMenu_Clicked fades the panel
                    // in from 0.
                    popupMenuView.Opacity = 0;
                }

                // Clean up event handlers
                if (_viewModel != null)
                {
                    // This detaches from the view model's collection so events do not reach a page
                    // that is off screen. OnAppearing attaches it again when the page returns.
                    _viewModel.StatusEvents.CollectionChanged -= StatusEvents_CollectionChanged;
                }

                // Reset state
                _isUpdatingStatus = false;
            }
            catch (Exception)
            {
            }
        }

        private async void LocalMapButtonClicked(object sender, EventArgs e)
        {
            // Relative route, pushed onto the current Shell navigation stack.
            await Shell.Current.GoToAsync("./DownloadCustomMapPage");
        }

        private void UpdateStatusSectionVisibility()
        {
            // Runs on the main thread because it can be called from appearing and touches layout.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var hasEvents = _viewModel.StatusEvents.Count > 0;
                // Writes only when the state changes, which avoids needless layout passes.
                if (StatusSection.IsVisible != hasEvents)
                {
                    StatusSection.IsVisible = hasEvents;
                    // A HeightRequest of -1 leaves the height to layout; 0 collapses the section.
                    StatusSection.HeightRequest = hasEvents ? -1 : 0;
                }
            });
        }

        /// <summary>
        /// The first change schedules one check 250 ms later, and changes in between are ignored.
        /// Because the check reads the count at that moment, it still reflects them. For example,
        /// five adds within 100 ms cause one update.
        /// </summary>
        private void StatusEvents_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Debounce updates to prevent UI thread spam
            if (!_isUpdatingStatus)
            {
                _isUpdatingStatus = true;

                // Returning false from the callback makes the timer fire only once.
                Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            var hasEvents = _viewModel.StatusEvents.Count > 0;
                            StatusSection.IsVisible = hasEvents;
                            StatusSection.HeightRequest = hasEvents ? -1 : 0;
                        }
                        catch (Exception)
                        {
                        }
                        // Cleared on the main thread after the update, so the next collection
                        // change schedules a fresh check.
                        _isUpdatingStatus = false;
                    });
                    return false; // Don't repeat
                });
            }
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Cancel any previous search operation
            if (_searchCancellationTokenSource != null)
            {
                // Cancels the previous 500 ms delay, so its continuation does not load.
                _searchCancellationTokenSource.Cancel();
                _searchCancellationTokenSource.Dispose();
            }

            // Create new token source for this search
            _searchCancellationTokenSource = new CancellationTokenSource();
            // This token belongs to the current keystroke only; later keystrokes cancel its
            // source.
            var token = _searchCancellationTokenSource.Token;

            var searchText = e.NewTextValue;
            // For example, typing "a" at 0 ms and "b" at 200 ms cancels the first delay, and one
            // load for "ab" runs at about 700 ms.
            _currentSearchText = searchText;

            // Use Task.Delay for waiting before searching
            Task.Delay(500, token).ContinueWith(task =>
            {
                // The delay task ends canceled when the token fires during the wait. Passing the
                // token to ContinueWith also drops the continuation if cancellation comes first.
                if (task.IsCanceled)
                    return;

                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // Checked again on the main thread to catch a cancellation that arrived after
                    // the continuation was queued.
                    if (!token.IsCancellationRequested)
                    {
                        // Empty text maps to null, giving an unfiltered load.
                        await LoadMapsAsync(string.IsNullOrEmpty(_currentSearchText) ? null : _currentSearchText);
                    }
                });
            }, token);
        }

        private void SearchDebounceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Loads on the main thread with the latest stored search text; empty text becomes
            // null.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await LoadMapsAsync(string.IsNullOrEmpty(_currentSearchText) ? null : _currentSearchText);
            });
        }

        private async void Image_Tapped(object sender, EventArgs e)
        {
            try
            {
                // The tap parameter is expected to be a file name relative to the local
                // application data folder. A non-string parameter throws here and is swallowed.
                string mapFile = (string)((TappedEventArgs)e).Parameter;
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), mapFile);
                // The full path is escaped because it travels as a query value. The title is
                // already percent-encoded, and deleting the image is turned off.
                await Shell.Current.GoToAsync($"./{nameof(BrideZa.Views.Modals.ImageViewer)}?image={Uri.EscapeDataString(path)}&deleteAllowed=false&title=Map%20Preview");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Walks up from the button to the nearest Frame. The Frame's content must be a StackLayout
        /// whose child StackLayout has StyleId "previewSection"; if any piece is absent, nothing
        /// changes.
        /// </summary>
        private void TogglePreview_Clicked(object sender, EventArgs e)
        {
            if (sender is Button button)
            {
                // Find the Frame in the visual tree by traversing up from the Button
                Element parent = button.Parent;
                while (parent != null && !(parent is Frame))
                {
                    parent = parent.Parent;
                }

                // If we found a Frame, proceed with visibility toggle
                if (parent is Frame expandableSection)
                {
                    // The container should be the StackLayout with StyleId="previewSection"
                    if (expandableSection.Content is StackLayout contentStackLayout &&
                        contentStackLayout.Children.FirstOrDefault(c =>
                            c is StackLayout sl && sl.StyleId == "previewSection") is StackLayout previewContainer)
                    {
                        // Toggle visibility
                        previewContainer.IsVisible = !previewContainer.IsVisible;

                        // Update button text based on visibility
                        button.Text = previewContainer.IsVisible ? "Hide Preview" : "Show Preview";
                    }
                }
            }
        }

        private void FilterMenu_Clicked(object sender, EventArgs e)
        {
            // Opening first copies the view model's values into the controls, then fades in from
            // opacity 0.
            if (!(popupMenuView.IsVisible))
            {
                InitializeFilterValues();

                popupMenuView.Opacity = 0;
                popupMenuView.IsVisible = true;
                popupMenuView.FadeTo(1, 250);
            }
            else
            {
                // FadeTo's continuation may run off the main thread, so hiding the panel is posted
                // back to it.
                popupMenuView.FadeTo(0, 250).ContinueWith(t =>
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        popupMenuView.IsVisible = false;
                    });
                });
            }
        }

        /// <summary>
        /// Sets the range to the six months up to now. AddMonths moves a day that does not exist in
        /// the target month to that month's last day.
        /// </summary>
        private void TimePeriod_6Months_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Set the date range to last 6 months
                if (fromDatePicker != null && toDatePicker != null)
                {
                    toDatePicker.Date = DateTime.Now;
                    fromDatePicker.Date = DateTime.Now.AddMonths(-6);
                    // Highlighted after the dates are set, because changing them can raise
                    // DatePicker_DateSelected, which clears all highlights.
                    HighlightSelectedTimePeriodButton(sender as Button);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same as the six-month preset, but one year back; the highlight again comes after the
        /// dates.
        /// </summary>
        private void TimePeriod_1Year_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Set the date range to last 1 year
                if (fromDatePicker != null && toDatePicker != null)
                {
                    toDatePicker.Date = DateTime.Now;
                    fromDatePicker.Date = DateTime.Now.AddYears(-1);
                    HighlightSelectedTimePeriodButton(sender as Button);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Two-year preset, following the same order as the other presets.
        /// </summary>
        private void TimePeriod_2Years_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Set the date range to last 2 years
                if (fromDatePicker != null && toDatePicker != null)
                {
                    toDatePicker.Date = DateTime.Now;
                    fromDatePicker.Date = DateTime.Now.AddYears(-2);
                    HighlightSelectedTimePeriodButton(sender as Button);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Five-year preset, following the same order as the other presets.
        /// </summary>
        private void TimePeriod_5Years_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Set the date range to last 5 years
                if (fromDatePicker != null && toDatePicker != null)
                {
                    toDatePicker.Date = DateTime.Now;
                    fromDatePicker.Date = DateTime.Now.AddYears(-5);
                    HighlightSelectedTimePeriodButton(sender as Button);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resets every Button in the selected button's parent Grid to the default colors, then
        /// marks the selected one. A button whose parent is not a Grid leaves all colors unchanged.
        /// </summary>
        private void HighlightSelectedTimePeriodButton(Button selectedButton)
        {
            try
            {
                // Reset all time period buttons to default style
                var grid = selectedButton.Parent as Grid;

                if (grid != null)
                {
                    // Reset all buttons
                    foreach (var child in grid.Children)
                    {
                        if (child is Button button)
                        {
                            button.BackgroundColor = Color.FromArgb("#505050");
                            button.TextColor = Colors.White;
                        }
                    }

                    // Highlight the selected button
                    if (selectedButton != null)
                    {
                        selectedButton.BackgroundColor = Color.FromArgb("#207080");
                        selectedButton.TextColor = Colors.White;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Method to reset the time period button highlights
        private void ClearTimePeriodButtonHighlights()
        {
            try
            {
                // Reset all time period buttons
                if (timePeriodGrid != null)
                {
                    // Uses the named grid and the same default colors as
                    // HighlightSelectedTimePeriodButton, so no button stays marked.
                    foreach (var child in timePeriodGrid.Children)
                    {
                        if (child is Button button)
                        {
                            button.BackgroundColor = Color.FromArgb("#505050");
                            button.TextColor = Colors.White;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void DistrictPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
        {
            try
            {
                // Ensure fromDate is before toDate
                if (fromDatePicker != null && toDatePicker != null)
                {
                    // Keeps from no later than to by moving the picker the user did not touch. For
                    // example, if to is day 10 and from is set to day 15, to becomes day 15.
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

                    // Clear time period button highlights since we're using custom dates
                    ClearTimePeriodButtonHighlights();
                }
            }
            catch (Exception)
            {
            }
        }

        private void TideRangeSlider_OnValueChanged(object sender, Syncfusion.Maui.Sliders.RangeSliderValueChangedEventArgs e)
        {
            try
            {
                if (tideRangeValueLabel != null)
                {
                    // Shows one decimal place; for example, 1.04 and 2.36 display as "Range: 1.0 m
                    // - 2.4 m".
                    tideRangeValueLabel.Text = $"Range: {e.NewRangeStart:F1} m - {e.NewRangeEnd:F1} m";
                }
            }
            catch (Exception)
            {
            }
        }

        // Initialize filter UI elements with values from ViewModel
        private void InitializeFilterValues()
        {
            // Copies the view model's filter values into the controls before the panel opens. Only
            // the labels are set here for tide height, not the slider.
            try
            {
                // Initialize district picker
                if (districtPicker != null && !string.IsNullOrEmpty(_viewModel.DistrictFilter))
                {
                    // Returns -1 when the stored district is not an option, so the picker keeps
                    // its current selection.
                    int index = _viewModel.DistrictOptions.IndexOf(_viewModel.DistrictFilter);
                    if (index >= 0)
                    {
                        districtPicker.SelectedIndex = index;
                    }
                }

                // Initialize date pickers
                if (fromDatePicker != null)
                {
                    fromDatePicker.Date = _viewModel.FromDate;
                }

                if (toDatePicker != null)
                {
                    toDatePicker.Date = _viewModel.ToDate;
                }

                // Initialize tide height controls
                if (availableRangeLabel != null)
                {
                    availableRangeLabel.Text = $"Available range: {_viewModel.MinAvailableTideHeight:F1} m - {_viewModel.MaxAvailableTideHeight:F1} m";
                }

                if (tideRangeValueLabel != null)
                {
                    tideRangeValueLabel.Text = $"Range: {_viewModel.MinTideHeightFilter:F1} m - {_viewModel.MaxTideHeightFilter:F1} m";
                }
            }
            catch (Exception)
            {
            }
        }

        // Apply the selected filters and close the panel
        private async void ApplyFilters_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Update ViewModel with current UI values
                if (districtPicker != null && districtPicker.SelectedItem != null)
                {
                    // The district is updated only when something is selected; otherwise the
                    // previous filter stays.
                    _viewModel.DistrictFilter = districtPicker.SelectedItem.ToString();
                }

                if (fromDatePicker != null)
                {
                    _viewModel.FromDate = fromDatePicker.Date.Value;
                }

                if (toDatePicker != null)
                {
                    _viewModel.ToDate = toDatePicker.Date.Value;
                }

                // Order matters: values and the applied flag are set, then the panel closes, then
                // ApplyFilters runs, and finally the list reloads with the current search text.
                _viewModel.FiltersApplied = true;

                // Close the panel with animation
                await popupMenuView.FadeTo(0, 250);
                popupMenuView.IsVisible = false;

                // Apply filters
                _viewModel.ApplyFilters();

                // Reload maps with filters applied
                await LoadMapsAsync(_currentSearchText);
            }
            catch (Exception ex)
            {
                // Any failure in these steps, including the reload, ends here with an alert.
                await DisplayAlert("Error", "There was a problem applying the filters.", "OK");
            }
        }

        // Reset all filters to default values
        private async void ResetFilters_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Reset the ViewModel's filter values
                _viewModel.ResetFilters();

                // Update UI with reset values
                if (districtPicker != null)
                {
                    // Index 0 selects the first district option.
                    districtPicker.SelectedIndex = 0;
                }

                if (fromDatePicker != null)
                {
                    fromDatePicker.Date = _viewModel.FromDate;
                }

                if (toDatePicker != null)
                {
                    toDatePicker.Date = _viewModel.ToDate;
                }

                // Reset the range slider to its default values
                if (tideRangeSlider != null)
                {
                    // Resets the slider to the full available span, converting the view model's
                    // values to double.
                    tideRangeSlider.RangeStart = (double)_viewModel.MinAvailableTideHeight;
                    tideRangeSlider.RangeEnd = (double)_viewModel.MaxAvailableTideHeight;
                }

                // Close the filter panel
                await popupMenuView.FadeTo(0, 250);
                popupMenuView.IsVisible = false;

                // Reload maps with reset filters
                await LoadMapsAsync(_currentSearchText);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "There was a problem resetting the filters.", "OK");
            }
        }

        private async void RefreshButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Show loading indicator
                LoadingIndicator.IsRunning = true;
                LoadingIndicator.IsVisible = true;
                NoResultsLabel.IsVisible = false;
                NoItemsRefreshButton.IsVisible = false;

                // Unlike in LoadPage, errors here are not swallowed: a failure skips the reload
                // and shows an alert.
                await _viewModel.RefreshAndDownloadMaps();

                // Reload maps with fresh data
                await LoadMapsAsync(_currentSearchText);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Failed to refresh maps. Please try again.", "OK");
            }
            finally
            {
                // LoadMapsAsync also hides the indicator; this makes sure it is hidden when the
                // download throws.
                LoadingIndicator.IsRunning = false;
                LoadingIndicator.IsVisible = false;
            }
        }
    }
}
