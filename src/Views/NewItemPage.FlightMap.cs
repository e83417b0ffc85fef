/*
 * Code-behind for a map page that shows other clients as pins, lets the user pick one to follow or
 * go back to following their own position, and wires the toggles for the client list, continuous
 * marker sending, the grid overlay and the flight log route. The constructor sets up the map
 * control, subscribes to view-model URL changes and map events, then loads the downloaded base map
 * layers. Map taps and list taps both turn a point into a feature in ViewModel.LocalMapData, read
 * its BlueDot entry and match it to a pin by Tag. The _updatingSelfChatFollow flag is shared by
 * the tap handler and MapView_PropertyChanged, so follow changes made in code are not treated as
 * changes by the user.
 */
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Maui.Storage;
using GeoJSON.Net.Feature;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.UI.Maui;
using Talvevex.Styles;
using BrideZa.ViewModels;
using BrideZa.Styles;
using BrideZa.Controls;

namespace BrideZa.Views;

public partial class NewItemPage : ContentPage
{
    /// <summary>
    /// Static, so it is shared by every NewItemPage instance and holds the mapView of the page
    /// built last; the list tap and double-tap handlers read it instead of mapView.
    /// </summary>
    private static MapControl _mapControl;
    private PinCalloutStyle _calloutStyle;

    /// <summary>
    /// Row template for transfer items: a bold, truncated Name and the formatted TransferSpeed on
    /// the top row, and a Percent progress bar below. The template object is created once, and the
    /// lambda runs for each cell built from it.
    /// </summary>
    private static readonly DataTemplate TransferItemTemplate = new DataTemplate(() =>
    {
        var grid = new Grid
        {
            Padding = new Thickness(8, 4),
            RowSpacing = 2,
            ColumnSpacing = 8,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
        };

        var nameLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        nameLabel.SetBinding(Label.TextProperty, "Name");
        grid.Add(nameLabel, 0, 0);

        var speedLabel = new Label
        {
            TextColor = Colors.Gray,
            HorizontalOptions = LayoutOptions.End
        };
        // Two decimals with group separators, e.g. 1234.5 shows as "1,234.50 MB/s" in a culture
        // that groups with commas.
        speedLabel.SetBinding(Label.TextProperty, new Binding("TransferSpeed", stringFormat: "{0:N2} MB/s"));
        grid.Add(speedLabel, 1, 0);

        var progressBar = new ProgressBar
        {
            ProgressColor = Microsoft.Maui.Graphics.Color.FromArgb("#3498DB")
        };
        progressBar.SetBinding(ProgressBar.ProgressProperty, "Percent");
        grid.Add(progressBar, 0, 1);
        // Row 1 holds only this bar, so spanning both columns lets it fill the width under the
        // name and the speed.
        Grid.SetColumnSpan(progressBar, 2);

        return new ViewCell { View = grid };
    });

    /// <summary>
    /// Creates its own view model and hides the navigation bar; the other constructor leaves the
    /// bar as it is.
    /// </summary>
    public NewItemPage() : this(new NewItemViewModel())
    {
        NavigationPage.SetHasNavigationBar(this, false);
    }
    public NewItemPage(NewItemViewModel viewModel)
    {
        InitializeComponent();

        // Set before any handler is attached, since the list handlers read this static field.
        _mapControl = mapView;
        _calloutStyle = mapView.PinCalloutStyle;
        _calloutStyle.MaxWidth = 300;
        _calloutStyle.MinWidth = 150;

        mapView.IsZoomButtonVisible = false;
        mapView.IsNorthingButtonVisible = false;

        mapView.MyLocationFollow = true;
        mapView.MyLocationLayer.Enabled = true;
        // Positions come from the shared LocationService instance, which the handlers below also
        // use for MGRS and other coordinate strings.
        mapView.MyLocationLayer.UpdateMyLocationSource(BrideZa.LocationService.Instance);

        // Changes to the URL list reach ReloadMapView through OnUrlsChanged.
        viewModel.UrlsChanged += OnUrlsChanged;

        BindingContext = viewModel;
        // Load custom map layers from downloaded XYZ folders
        LoadDownloadedBaseMapLayers();
        UpdateLegends();
        mapView.PropertyChanged += MapView_PropertyChanged;
        mapView.MapClicked += OnMapClicked;
        UpdateClientsToggleLabel();
    }

    /// <summary>
    /// True only around code-driven writes to MyLocationFollow, so MapView_PropertyChanged skips
    /// them and reacts only to changes it did not cause.
    /// </summary>
    private bool _updatingSelfChatFollow;

    private void MapView_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // If self following is available but the view model is not following self while the map
        // has switched follow on, the map follow is turned back off and availability is cleared.
        if (e.PropertyName != nameof(MapView.MyLocationFollow) || _updatingSelfChatFollow)
            return;
        if (ViewModel.SelfPointFollowingAvailable)
        {
            if (!ViewModel.FollowSelfPoint && mapView.MyLocationFollow)
            {
                mapView.MyLocationFollow = false;
                ViewModel.SelfPointFollowingAvailable = false;
            }
        }
    }

    private void OnMapClicked(object sender, MapClickedEventArgs e)
    {
        // LocalMapData is keyed by map point, so only a click whose point matches a stored key
        // selects a dot; any other click just ends handled with a grid refresh.
        if (ViewModel.LocalMapData.TryGetValue(e.Point, out var feature))
        {
            // Stops self following first, so the map does not jump back to the user's position
            // while a dot is chosen.
            if (ViewModel.FollowSelfPoint)
            {
                ViewModel.FollowSelfPoint = false;
                mapView.MyLocationFollow = false;
                ViewModel.SelfPointFollowingAvailable = false;
            }

            BlueDot blueDot = (BlueDot)feature["BlueDot"];
            // SelectedPin serves as a lookup here: it is set to the pin whose Tag is this BlueDot,
            // checked, and cleared again when found.
            mapView.SelectedPin = mapView.Pins.FirstOrDefault(p => p.Tag == blueDot);
            if (mapView.SelectedPin != null)
            {
                blueDot.HasBeenTapped = true;
                mapView.SelectedPin = null;

                // For a newly followed client, the last five characters of its ID become the
                // active chat ID, e.g. an ID ending in "A1B2C" opens chat "A1B2C"; the ID must
                // have at least five characters. The follow write is guarded so the property
                // handler ignores it.
                if (ViewModel.FollowingClientID != blueDot.clientID)
                {
                    ViewModel.FollowSelfPoint = false;
                    ViewModel.FollowingClientID = blueDot.clientID;
                    string shortID = ViewModel.FollowingClientID[^5..];
                    ViewModel.ChatViewActiveID = shortID;
                    _updatingSelfChatFollow = true;
                    mapView.MyLocationFollow = false;
                    _updatingSelfChatFollow = false;
                }
            }
            else
            {
                // No pin matched: following of this dot is dropped, and if nothing else is
                // followed the page returns to self following.
                if (ViewModel.FollowingClientID == blueDot.clientID)
                    ViewModel.FollowingClientID = null;

                // If no other dot is being followed and no self-chat following active, restore self chat mode
                if (ViewModel.FollowingClientID == null && !ViewModel.FollowSelfPoint)
                {
                    ViewModel.FollowSelfPoint = true;
                    _updatingSelfChatFollow = true;
                    mapView.MyLocationFollow = true;
                    _updatingSelfChatFollow = false;
                    ViewModel.SelfPointFollowingAvailable = true;

                    // Zoom to self point if chat is open
                    if (ViewModel.ChatViewActiveID != null)
                    {
                        // With a chat open, the current MGRS position goes to ZoomToChatPoint with
                        // a recipient prefix: the bulletin form for "Bulletins", otherwise the
                        // chat ID followed by ": *".
                        string mGRS = LocationService.Instance.GetMGRSCoordinate();
                        var sendto = (ViewModel.ChatViewActiveID == "Bulletins")
                            ? @"**Bulletin**.Local: *"
                            : $"{ViewModel.ChatViewActiveID}: *";
                        ViewModel.ZoomToChatPoint(mGRS, sendto);
                    }
                }
            }
        }
        // Marked handled on every click, whether or not a dot matched.
        e.Handled = true;
        RefreshGridLayout(); // Refresh the grid to ensure layout is updated
    }

    private void OnUrlsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Handle the URL change and reload the MapView as necessary
        if (e.PropertyName == nameof(ViewModel.URLList))
        {
            ReloadMapView(); // Reload the MapView to apply the changes
        }
    }
    private void ReloadMapView()
    {
        // Restore custom locally downloaded XYZ base maps after reset
        // Preserve indices for any pins that were reset during the URL change
        var preservedIndices = ViewModel.LocalMapData.Values.Select(v => ((BlueDot)v["BlueDot"]).mapPinIndex).ToArray();
        ViewModel.LocalMapData.Clear(); // Clear existing data
        mapView.ResetPins(); // Clear pins before loading new data
        for (int i = 0; i < preservedIndices.Length && i < mapView.Pins.Count; i++)
            mapView.Pins[i].Tag = i;
        // Rebuild base map layers (remove previous ones first)
        LoadDownloadedBaseMapLayers();
        UpdateLegends();
    }

    private void UpdateLegends()
    {
    }

    private void buttonExit_Clicked(object sender, EventArgs e)
    {
        // Turns off line mode and saves settings before closing; PopModalAsync is not awaited, so
        // CleanUp and the fade start while the page is still closing.
        ViewModel.IsLine = false;
        ViewModel.SaveSettingsCommand.Execute(null);
        Navigation.PopModalAsync();

        ViewModel.CleanUp();
        var animation = new Animation(v => StackMapLayers.Opacity = v, 1, 0);
        // Fades opacity from 1 to 0 over 150 ms in 16 ms steps, then hides the stack when
        // finished.
        animation.Commit(this, "PopOutAnimation", 16, 150, Easing.SinInOut, (v, c) => StackMapLayers.IsVisible = false);
    }

    private void stackOnline_Tapped(object sender, System.EventArgs e)
    {
        Preferences.Set("OnlineMaintainViewpoint", stackOnline.IsActive); // Save state to preferences
    }
    private void UpdateClientsToggleLabel()
    {
        try
        {
            // Defaults to true, so clients show until the user toggles them off. The null checks
            // cover controls not yet created, and the empty catch keeps any failure from reaching
            // the constructor or the toggle.
            var show = Preferences.Get("ShowActiveClients", true);
            if (btnToggleClients != null)
                btnToggleClients.Text = show ? "Hide clients" : "Show clients";
            if (lblPointsHeader != null)
            {
                lblPointsHeader.IsVisible = show;
                listViewPoints.IsVisible = show;
            }
        }
        catch { /* ignore */ }
    }

    private void OnToggleClientsClicked(object sender, EventArgs e)
    {
        // Flips the stored value, e.g. the default true becomes false, so the label then reads
        // "Show clients" and the list is hidden.
        var newState = !Preferences.Get("ShowActiveClients", true);
        Preferences.Set("ShowActiveClients", newState);
        UpdateClientsToggleLabel();
    }

    private void btnContinuous_Toggled(object sender, ToggledEventArgs e)
    {
        // Inverts the flag on each toggle rather than reading e.Value; the timer runs only while
        // the flag is true.
        ViewModel.btnContinuousEnabled ^= true;
        if (ViewModel.btnContinuousEnabled)
        {
            // Interval read from preferences, 30000 when none is stored.
            ViewModel.MarkerTransmissionTimer.Interval = Preferences.Get("MarkerTimerInterval", 30000);
            ViewModel.MarkerTransmissionTimer.Start();
        }
        else
        {
            ViewModel.MarkerTransmissionTimer.Stop();
        }
    }

    private void btnMarkerCoordsSystem_Clicked(object sender, EventArgs e)
    {
        string postionSystem;
        // Index 0, 1 and 2 pick MGRS, DMS and UTM; any other value falls back to DD.
        switch (ViewModel.MarkerCoordSystemIndex)
        {
            case 0:
                postionSystem = "MGRS";
                break;
            case 1:
                postionSystem = "DMS";
                break;
            case 2:
                postionSystem = "UTM";
                break;
            default:
                postionSystem = "DD";
                break;
        }

        string mGRS = LocationService.Instance.GetCoordinateSystemPosition(postionSystem);

        var sendto = "**Marker**: ";
        // The position is sent with the "**Marker**: " prefix whichever system was chosen.
        ViewModel.SendCoords(mGRS, sendto);
    }

    private void listViewPoints_ItemTapped(object sender, Microsoft.Maui.Controls.ItemTappedEventArgs e)
    {
        if (e.Item is BlueDot blueDot)
        {
            // Reset first and set again only when a matching pin is found.
            blueDot.HasBeenTapped = false;
            // Builds the lookup key from the dot's longitude and latitude, projecting to spherical
            // Mercator only when the map CRS is EPSG:3857 and using raw degrees otherwise; the key
            // must match exactly.
            var foundFeature = ViewModel.LocalMapData.TryGetValue(mapView.Map.CRS == "EPSG:3857"
                ? new Mapsui.MPoint(blueDot.position.Longitude, blueDot.position.Latitude).ToMercator()
                : new Mapsui.MPoint(blueDot.position.Longitude, blueDot.position.Latitude), out var featume);

            // Unlike OnMapClicked, the selection found here is left set on the map.
            var pin = foundFeature ? _mapControl.Pins.FirstOrDefault(p => p.Tag == featume["BlueDot"]) : null;
            _mapControl.SelectedPin = pin;
            if (pin != null)
            {
                blueDot.HasBeenTapped = true;
                ViewModel.FollowingClientID = blueDot.clientID;
                ViewModel.ChatViewActiveID = blueDot.clientID[^5..];
            }
        }
        RefreshGridLayout(); // Refresh the grid to ensure layout is updated
    }

    private async void OnItemDoubleTapped(object sender, EventArgs e)
    {
        if (sender is Grid grid)
        {
            // Ensure the Grid contains a BlueDot reference
            if (grid.BindingContext is BlueDot blueDot)
            {
                // Pins are sorted by color against the location layer before the dot's color is
                // cycled.
                _mapControl.ColorSortPins(mapView.MyLocationLayer);
                // Cycle to the next color
                ViewModel.CycleColor(blueDot);
            }
        }
    }

    private void requestGrid_Tapped(object sender, EventArgs e)
    {
        if (sender is Grid clickedGrid)
        {
            if (clickedGrid.BindingContext is BlueDot blueDot)
            {
                // Only one dot shows workshop info at a time: it is cleared on the dot of every
                // grid child, then set on the tapped one.
                foreach (var cell in requestGrid.Children)
                {
                    if (cell is Grid grid)
                    {
                        // Ensure the Grid contains a BlueDot reference
                        if (grid.BindingContext is BlueDot NblueDot)
                        {
                            NblueDot.ShowWorkshopInfo = false;
                        }
                    }
                }
                blueDot.ShowWorkshopInfo = true;
            }
        }
    }

    private void btnSaveFlight_True_Clicked(object sender, EventArgs e)
    {
        ViewModel.SaveFlightLog();
        ViewModel.LogAppMessage("You must upload the flight log to the cloud to view it after flight..");
    }

    private void OnRefreshClicked(object sender, EventArgs e)
    {
        // Call the refresh logic from the ViewModel
        ViewModel.RefreshData();
    }
    public MGRSGridOverlayLayer GridLayer
    {
        get;
        set;
    }
    private void chkDrawGrid_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // Hands the location layer to the overlay on each change, so GridLayer must be set before
        // the box is used; drawing is on only when IsDrawGridChecked is true.
        GridLayer.myLocationLayer = mapView.MyLocationLayer;
        if (ViewModel.IsDrawGridChecked == true)
            GridLayer.DrawGrid = true;
        else
            GridLayer.DrawGrid = false;
    }

    private void chkFlightLogOverlayToggle_CheckChanged(object sender, CheckedChangedEventArgs e)
    {
        if (chkFlightLogOverlayToggle.IsChecked)
        {
            // Inserted at position 1 of the layer list, and only when not already there, so
            // checking the box again adds no duplicate.
            if (!mapView.Map.Layers.Contains(ViewModel.RouteLayer))
                mapView.Map.Layers.Insert(1, ViewModel.RouteLayer);
        }
        else
        {
            mapView.Map.Layers.Remove(ViewModel.RouteLayer);
        }
    }
}
