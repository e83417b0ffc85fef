/*
 * Code-behind for a map page that builds a Mapsui map in the EPSG:3857 projection, binds a
 * MapViewModel and starts up in stages. The constructor queues a background task that loads
 * settings and lays out the page, starts two one-minute dispatcher timers for pin upkeep, runs a
 * second loading stage and then centres the map on the device position. OnAppearing subscribes the
 * page to app-wide location, chat, notification, waypoint, AIS, NMEA and depth events and starts
 * GPS when permission is already granted; OnDisappearing removes the same handlers, cancels the
 * shared cancellation source, saves settings and stops GPS. Map pins carry string tags, and
 * substrings of those tags ("AIS_Boat", "MMSI") decide which pins are removed, recoloured or have
 * callouts toggled. Work started from background tasks and sensor callbacks is handed to the main
 * thread before it touches the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BruTile.MbTiles;
using BrideZa.Models;
using BrideZa.Services;
using BrideZa.ViewModels;
using BrideZa.ViewModels.ModalViewModels;
using BrideZa.Views.Modals;
using CoordinateSharp;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Rendering.Skia.Extensions;
using Mapsui.Rendering.Skia;
using Mapsui.Styles;
using Mapsui.Tiling.Layers;
using Mapsui.Tiling;
using Mapsui.UI;
using Mapsui.UI.Maui.Extensions;
using Mapsui.UI.Maui;
using Mapsui.UI;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Quadtree;
using NetTopologySuite.IO;
using SQLite;
using Location = Microsoft.Maui.Devices.Sensors.Location;

namespace BrideZa.Views;

public partial class MapPage : ContentPage
{
    // Field declarations
    private readonly Mapsui.Map _map;
    private readonly MapViewModel _vm;
    /// <summary>
    /// Set only by CheckBilling when the billing check fails; AsyncStart reads it after settings
    /// load to decide whether to call BillingChanged.
    /// </summary>
    private bool _billingPageSent = false;
    private IEnumerable<Boundaries> _bounds;
    private Boundaries _closestBoundary;
    private double _compassOffset;
    private double _currentSpeed;
    private TrackLines _currentTrack;
    private bool _delayStartFinished;
    /// <summary>
    /// While true, the AIS switch handlers ignore toggles, so switch changes made during that time
    /// neither alter nor save settings.
    /// </summary>
    private bool _filterMenuOpeningDelay;
    /// <summary>
    /// DelayedStart replaces this list with an empty one whenever its count differs from the
    /// AveragePositionCount setting.
    /// </summary>
    private List<Location> _positionList;
    private TideViewModalViewModel _tideVm;
    private int _waypointCount;
    /// <summary>
    /// Created in the constructor and again in OnAppearing when null; its token is passed to the
    /// startup tasks. OnDisappearing cancels, disposes and nulls it, so each appearance gets a
    /// fresh source.
    /// </summary>
    private CancellationTokenSource? _onExitCancellation;
    private readonly DateTime _dateTime;
    private bool _boundaryAlarmAlarming = false;
    private DateTime _pinUpdatedTime;
    
    private double _correctedHeading = 0;
    
    private bool _follow;

    private bool _continueTrackMonitor = true;
    private bool _loadingWaypoints;
    private bool _systemWaypointsLoaded = false;
    private readonly float _layerOpacity = 0.4f;
    private bool _isLoadingWaypoints = false;
    
    private NoaaTideStations _tideOverlayStation;
    private bool _tideOverlaySelectionEnabled = false;
    private string _lastWebsocketRecieved = "";
    
    private async void ChatMsgReceived(object sender, ChatMessageEvent e)
        {
        }

    /// <summary>
    /// The event can be raised off the UI thread, so the add to the view model's list is queued on
    /// the main thread and the list only changes there.
    /// </summary>
    private void NotificationReceived(object sender, Notification e)
        => MainThread.BeginInvokeOnMainThread(() => _vm.NotificationList.Add(e));

    
    public MapPage(ISQLiteDatastore sqlDatastore)
    {
        // EPSG:3857 is the spherical Mercator system that the ToMapsui conversions in
        // CenterDuringStartUp produce points in, so centre points and the map share one coordinate
        // space.
        _map = new Mapsui.Map {
            
            CRS = "EPSG:3857"
        };
        _bounds = new List<Boundaries>();
        _currentTrack = new TrackLines();

        // Both timestamps start at construction time.
        _dateTime = DateTime.Now;
        _pinUpdatedTime = DateTime.Now;
        // The view model is made before the layout, because the layout's switches raise their
        // PropertyChanged handlers (which use it) while InitializeComponent builds them.
        _vm = new MapViewModel(sqlDatastore);
        InitializeComponent();
        // Created after the layout exists; its token is passed to the startup task, where it only
        // stops the task from starting if cancelled before the thread pool runs it.
        _onExitCancellation = new CancellationTokenSource();
        
        // The page and the two overlay views all bind to the same view model instance.
        BindingContext = _vm;
        PopupStackLayout.BindingContext = _vm;
        TideOverlayView.BindingContext = _vm;
        _positionList = new List<Location>();

        // Startup runs on the thread pool so the constructor returns at once. The order matters:
        // AsyncStart loads settings and lays out the page first, the timers start next,
        // DelayedStart loads data layers, and centring comes last. An exception escaping
        // AsyncStart is caught inside it, but one escaping DelayedStart ends this task, so
        // CenterDuringStartUp would not run.
        Task.Run(async () =>
        {
            await AsyncStart();

            CheckAisBoats();

            CheckGroupBoatsAge();


            await DelayedStart();

            CenterDuringStartUp();
            
        }, _onExitCancellation.Token);

        // Runs synchronously on the constructing thread while the startup task proceeds in
        // parallel.
        CheckDeviceCapabilities();

    }

    /// <summary>
    /// A warning is shown only when detection reports a WiFi-only iPad with high confidence; lower
    /// confidence shows nothing. Any exception from detection is swallowed, so it cannot stop the
    /// page from being built.
    /// </summary>
    private void CheckDeviceCapabilities()
    {
        try
        {
            var capabilities = DeviceDetection.DetectIpadCapabilities();

            // If we have high confidence this is a WiFi-only iPad, show a warning
            if (capabilities.IsWifiOnlyIpad && capabilities.Confidence == ConfidenceLevel.High)
            {
                // The alert is queued on the main thread and not awaited.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    DisplayAlert("Warning", 
                                "This device appears to be a WiFi-only and may not support location features without a dedicated external GPS source.\n\nPlease reach out to support@marinecharts.example for more info.", 
                                "OK");
                });
            }
        }
        catch (Exception ex)
        {
        }
    }
    /// <summary>
    /// Waits one second, then polls App.CurrentPosition on the main thread every 500 ms for up to
    /// 15 seconds, so at most about 30 checks. A position with latitude or longitude exactly 0
    /// counts as not yet known. If no usable position arrives in time, the map centres on a fixed
    /// fallback point at a wider resolution. Every exception is swallowed because an async void
    /// method has no caller to receive it.
    /// </summary>
    private async void CenterDuringStartUp()
    {
        try
        {
            await Task.Delay(1000);
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // The deadline is measured from when the main-thread callback starts, not from
                    // the method call, so the one-second delay above is not counted in the 15
                    // seconds.
                    var startTime = DateTime.Now;
                    var timeout = TimeSpan.FromSeconds(15);
            
                    while (startTime.Add(timeout) > DateTime.Now)
                    {
                        if (App.CurrentPosition != null && 
                            App.CurrentPosition.Longitude != 0 && 
                            App.CurrentPosition.Latitude != 0)
                        {
                            var center = new Mapsui.UI.Maui.Position(
                                App.CurrentPosition.Latitude, 
                                App.CurrentPosition.Longitude).ToMapsui();
                    
                            // The second argument is a resolution in map units per pixel, so 100
                            // shows a closer view than the fallback's 800.
                            mapView.Map.Navigator.CenterOnAndZoomTo(center, 100);
                            // Following starts only after a real position was found; the fallback
                            // path leaves following off.
                            StartFollow(false);
                            return;
                        }
                
                        await Task.Delay(500);
                    }
                    var centerJalberel = new Mapsui.UI.Maui.Position(58.510203, -157.816413).ToMapsui();
                    mapView.Map.Navigator.CenterOnAndZoomTo(centerJalberel, 800);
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
    /// Removes every pin whose string tag contains the given text as a substring, so "AIS_Boat"
    /// matches any tag that includes it. Matches are collected first and removed afterwards,
    /// because removing from mapView.Pins while enumerating it would invalidate the foreach. Pins
    /// whose tag is not a string are never matched.
    /// </summary>
    private Task RemoveLocationSharePin(string tag)
    {
        // Cleared on every call, whatever tag is passed, so OnAppearing's AISFilterUpdated check
        // does not clear the pins a second time.
        App.AISFilterUpdated = false;
        
        var toBeRemoved = new List<Pin>();
        
        foreach (var pin in mapView.Pins)
        {
            try
            {
                if (pin.Tag is string str && str.Contains(tag))
                {
                    toBeRemoved.Add( pin );
                }
            }
            catch (Exception ex)
            {
                
            }
        }
        foreach (var pin in toBeRemoved)
        {
            lock (mapView.Pins)
            { mapView.Pins.Remove( pin ); }
        }
        return null;
    }

/// <summary>
/// Applies the AIS label setting to existing pins: callouts are shown or hidden only on pins whose
/// string tag contains "AIS_Boat".
/// </summary>
private void UpdateAisCallout(bool enabled)
{
    foreach (var pin in mapView.Pins)
    {
        try
        {
            if (pin.Tag is string str && str.Contains("AIS_Boat"))
            {
                if (enabled)
                {
                    pin.ShowCallout();
                }
                else
                {
                    pin.HideCallout();
                }
            }
        }
        catch (Exception ex)
        {
            // Continue processing other pins if one fails
        }
    }
}
    
    /// <summary>
    /// The menu is hidden before the modal is pushed. When this page appears again, OnAppearing
    /// removes all AIS pins if App.AISFilterUpdated is set.
    /// </summary>
    private async void ManageAISFilter_Clicked(object sender, EventArgs e)
    {
        try
        {
            popupMenuView.IsVisible = false;
            await Navigation.PushAsync(new AISFilterModal(App.AppSettings, _vm.datastore));
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error","Could not open AIS filter management","OK");
        }
    }

    /// <summary>
    /// Every minute, CheckForAnnotationObjects is queued on the main thread. Each call creates and
    /// starts its own timer, so the constructor's single call yields one such timer.
    /// </summary>
    private void CheckGroupBoatsAge()
    {
        var timer = Microsoft.Maui.Controls.Application.Current.Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMinutes(1);
        timer.Tick += (s, e) =>
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                
                        await CheckForAnnotationObjects();
                
            });
        };
        timer.Start();
    }
    /// <summary>
    /// Every minute, ages pins whose tag contains "MMSI". The third '-'-separated part of the tag
    /// is split on ':' and its last piece is read as DateTime ticks. Older than 15 minutes removes
    /// the pin, older than 10 sets the red icon, older than 5 the yellow one; younger pins are
    /// untouched. Checks run from oldest threshold down, because testing 5 minutes first would turn
    /// every stale pin yellow. Example: a timestamp 12 minutes old fails the 15-minute test, passes
    /// the 10-minute test and turns red.
    /// </summary>
    private void CheckAisBoats()
    {
        var timer = Microsoft.Maui.Controls.Application.Current.Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMinutes(1);
        timer.Tick += (s, e) =>
        {
            MainThread.BeginInvokeOnMainThread(() =>
                                               {
                                                   try
                                                   {
                                                       var pinsToRemove = new List<Pin>();
                                                       
                                                       // Create a copy of the collection to avoid modification during iteration
                                                       var pinsCopy = mapView.Pins.ToList();
                                                       
                                                       foreach (var pin in pinsCopy)
                                                       {
                                                           try
                                                           {
                                                               var tagString = pin.Tag as string;
                
                                                               if (tagString?.Contains("MMSI") == true)
                                                               {
                                                                   var parts = tagString.Split('-');
                                                                   // A tag with fewer than three '-' parts throws here,
                                                                   // and a non-numeric last piece throws in long.Parse;
                                                                   // the per-pin catch skips that pin and the loop goes
                                                                   // on.
                                                                   var vesselPart = parts[2];
                                                                   var splits = vesselPart.Split(':');
                                                                   
                                                                   var timestampStr = splits.Last();
                                                                   // The ticks are read as local time so they compare
                                                                   // on the same clock as DateTime.Now.
                                                                   var timestamp = new DateTime(long.Parse(timestampStr), DateTimeKind.Local);
                
                                                                   if (timestamp.AddMinutes(15) < DateTime.Now)
                                                                   {
                                                                       pinsToRemove.Add(pin);
                                                                   }
                                                                   else if (timestamp.AddMinutes(10) < DateTime.Now)
                                                                   {
                                                                       UpdatePinIcon(pin, "DrasaRo.Resources.Icons.boaticon-outlined-red.png");
                                                                   }
                                                                   else if (timestamp.AddMinutes(5) < DateTime.Now)
                                                                   {
                                                                       UpdatePinIcon(pin, "DrasaRo.Resources.Icons.boaticon-outlined-yellow.png");
                                                                   }
                                                               }
                                                           }
                                                           catch (Exception ex)
                                                           {
                                                           }
                                                       }
                                                       
                                                       // Remove expired pins
                                                       foreach (var pin in pinsToRemove)
                                                       {
                                                           // Removal runs on the live collection only after the
                                                           // snapshot loop has finished.
                                                           mapView.Pins.Remove(pin);
                                                       }
                                                   }
                                                   catch (Exception ex)
                                                   {
                                                   }
                
                                               });
        };
        timer.Start();
    }
    
    /// <summary>
    /// Loads an embedded resource by its manifest name from the page's assembly and sets the bytes
    /// as the pin icon. An unknown name gives a null stream and the pin keeps its current icon;
    /// read errors are swallowed.
    /// </summary>
    private void UpdatePinIcon(Pin pin, string iconResourceName)
    {
        try
        {
            using var stream = GetType().GetTypeInfo().Assembly.GetManifestResourceStream(iconResourceName);
            if (stream != null)
            {
                byte[] ba = stream!.ToBytes();
                pin.Icon = ba;
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Switching off removes all AIS pins at once; switching on adds no pins here. In both cases
    /// the changed setting is saved through the datastore.
    /// </summary>
    private void ShowAISVessels_SwitchChange(object? sender, ToggledEventArgs e)
    {
        if (!_filterMenuOpeningDelay)
        {
            _vm.settings.ShowAISVessels = e.Value;
            if (!e.Value)
            {
                RemoveLocationSharePin("AIS_Boat");
            }

            _vm.SqlDataStore.UpdateSetting(_vm.settings);
        }
    }
    
    /// <summary>
    /// The setting is saved first, then applied to the AIS pins already on the map.
    /// </summary>
    private void ShowAISVesselLabels_SwitchChange(object? sender, ToggledEventArgs e)
    {
        if (!_filterMenuOpeningDelay)
        {
            _vm.settings.ShowAISLabels = e.Value;
            _vm.SqlDataStore.UpdateSetting(_vm.settings);

            UpdateAisCallout(_vm.settings.ShowAISLabels);
        }
    }

    /// <summary>
    /// Loads settings, handles a failed billing check, shows the liability alert, then after a
    /// one-second pause queues the layout and the location permission request on the main thread,
    /// in that order. Map touch handlers and the track and geofence monitors are started last. Any
    /// exception skips every later step, including the handler wiring, and is swallowed.
    /// </summary>
    private async Task AsyncStart()
    {
        try
        {
            await _vm.LoadSettings();
            
            // This branch runs only if CheckBilling has already failed by the time settings finish
            // loading.
            if (_billingPageSent)
            {
                BillingChanged();
            }

            // OnDisappearing clears App.PushLiabilityAlert, so once the page has been left this
            // alert is skipped unless the flag is set again.
            if (App.PushLiabilityAlert)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    DisplayAlert("Personal Responsibility", "Do not rely on this app as your primary source of navigation.\nThe user and vessel operator is responsible for using official government charts and good judgment for safe navigation.", "Accept");
                });
            }
                

            await Task.Delay(1000);
            // Both callbacks go to the main thread queue, so StartLayout is queued before the
            // permission request.
            MainThread.BeginInvokeOnMainThread(async () =>
                                               {
                                                   StartLayout();
                
                                               });
            MainThread.BeginInvokeOnMainThread(async () =>
                                               {
                                                   // Tracking starts only when the permission request
                                                   // reports success.
                                                   if (await RequestLocationPermission())
                                                   {
                                                       InitializeLocationTracking();
                                                   }
                                               });

            // Attached here rather than in OnAppearing, so they are subscribed once per page
            // instance and not once per appearance.
            mapView.Info += MapView_Info;
            mapView.TouchMove += MapView_TouchMove;

            //monitor for changes in track lines
            StartLineMonitor();

            //prepare to monitor for entering or leaving a user defined geofence area
            StartGeoFenceMonitor();

        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// When CheckBillingValid returns false, the flag is set for AsyncStart and the welcome popup
    /// is queued on the main thread. Exceptions are swallowed here; the try around the call in
    /// OnAppearing only covers the part that runs before the first await.
    /// </summary>
    private async void CheckBilling()
    {

        try
        {
            if (!await App.billingCheck.CheckBillingValid())
            {
                _billingPageSent = true;
                Console.WriteLine("Billing invalid. Pushing welcome popup");

                MainThread.BeginInvokeOnMainThread(() =>
                                                   {
                                                       PopupService.CheckAndShowWelcomePopup();
                                                   });
            }
        }
        catch (Exception ex)
        {
        }


    }

    /// <summary>
    /// Refreshes the view model's settings before reloading basemaps.
    /// </summary>
    private async void BillingChanged()
    {
        _vm.SettingsUpdated();
        LoadBasemaps();
    }

    /// <summary>
    /// Each handler subscribed here is removed one for one in OnDisappearing, so repeated appear
    /// and disappear cycles do not stack duplicate handlers. LocationMsgReceived serves both the
    /// location-sharing feed and local AIS messages.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        
        // OnDisappearing sets the field to null, so without this the task below would hit a null
        // reference reading the token.
        if (_onExitCancellation== null)
        {
            _onExitCancellation = new CancellationTokenSource();
        }
        
        DeviceDisplay.MainDisplayInfoChanged += OnMainDisplayInfoChanged;
        App.LocationSharing.OnLocationMessageReceived += LocationMsgReceived;
        App.LocationSharing.ChatMessageEventHandler += ChatMsgReceived;
        App.NotificationHandler += NotificationReceived;
        App.LocationSharing.OnWaypointRouteReceived += WaypointRecieved;

        App.AISLocalMessageHandler += LocationMsgReceived;
        App.NmeaMessageHandler += NmeaPositionChanged;
        App.NmeaDeptHandler += DepthChanged;
        
        
        try
        {
            CheckBilling();
        }
        catch (Exception ex)
        {
        }
        // After a two-second wait that the page's token can cancel, overlays are checked on the
        // main thread, settings row 1 is reloaded into both App.AppSettings and the view model,
        // and the grid is redrawn only when App.RefreshGridLines is set. If the page disappears
        // during the wait, the delay throws OperationCanceledException and none of these steps
        // run.
        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(2000, _onExitCancellation.Token);
                
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    CheckforOverlays(!App.RefreshMapOverlays, true);
                });
                App.AppSettings = _vm.settings = await _vm.datastore.GetSetting(1);
                // Uses the same grid argument as the DisplayGrid call in DelayedStart.
                if (App.RefreshGridLines) MainThread.BeginInvokeOnMainThread(() => DisplayGrid(1.609344)); // a grid setting changed in Settings
            }
            catch (OperationCanceledException ex)
            {
            }
            catch (Exception ex)
            {
            }
        }, _onExitCancellation.Token);
        
        // Runs on every appearance, so GPS that stopped in OnDisappearing restarts here if
        // permission is already granted.
        MainThread.BeginInvokeOnMainThread(async () =>
                                           {
                                               try
                                               {
                                                   await CheckAndInitializeLocationServices();
                                               }
                                               catch (Exception ex)
                                               {
                                               }
                                           });

        // Clears all AIS pins when the filter changed while the page was hidden;
        // RemoveLocationSharePin then resets the flag.
        if (App.AISFilterUpdated)
        {
            RemoveLocationSharePin("AIS_Boat");
        }
    }
    /// <summary>
    /// Used only while EnableUseNMEALocation is on; otherwise NMEA fixes are ignored. The label
    /// shows latitude and longitude on two lines, and the location layer gets the position and the
    /// message's heading. If App.AppSettings is null the exception is swallowed and the fix is
    /// dropped.
    /// </summary>
    private void NmeaPositionChanged(object sender, NmeaLocationMsg e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
                                           {
                                               try
                                               {
                                                   if (App.AppSettings.EnableUseNMEALocation)
                                                   {
                                                       var coord = new CoordinateSharp.Coordinate(e.Latitude, e.Longitude);
                                                       // The format is set before ToString, so both lines
                                                       // use degrees and decimal minutes; for example 47.5
                                                       // degrees shows as 47 degrees 30 minutes.
                                                       coord.FormatOptions.Format = CoordinateFormatType.Degree_Decimal_Minutes;
                                                        location.Text = coord.Latitude?.ToString() + "\n" + coord.Longitude;
                                                           
   
                                           var mapUiPos = new global::Mapsui.UI.Maui.Position(e.Latitude, e.Longitude);
                                           mapView.MyLocationLayer.UpdateMyLocation(mapUiPos);
                                           mapView.MyLocationLayer.UpdateMyDirection(e.Heading,0);

                                                   }
   
                                               }
                                               catch (Exception ex)
                                               {
                                               }   
                                           });
                                       
    }
    
    /// <summary>
    /// Each reading makes the depth views visible and shows the offset-corrected depth in feet. The
    /// depth turns red below 4 ft and returns to black once it is 4 ft or more, so exactly 4 ft
    /// shows black. A null App.AppSettings throws, is swallowed and drops the reading.
    /// </summary>
    private void DepthChanged(object sender, DepthBelowSurfaceMsg e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
                                           {
                                               try
                                               {
                                                   DepthLayout.IsVisible = true;
                                                   DepthOverlay.IsVisible = true;
                                                   _vm.Depth = e.Depth + App.AppSettings.DepthSounderOffset;
                                                   depthLabel.Text = $"{_vm.Depth} ft";
                                                   try
                                                   {
                                                       // The shallow-water test uses the offset-corrected
                                                       // _vm.Depth shown on screen, not the raw sounder
                                                       // depth. For example, a raw reading of 3.5 ft with
                                                       // a +2 ft offset displays 5.5 ft and does not show
                                                       // red.
                                                       if (_vm.Depth < 4)
                                                       {
                                                          depthLabel.TextColor = Colors.Red;
                                                          DepthOverlay.TextColor = Colors.Red;
                                                       }
                                                       else
                                                       {
                                                           // Colours are reset only when currently red, so
                                                           // black is not reassigned on every reading.
                                                           if (depthLabel.TextColor.Equals(Colors.Red))
                                                           {
                                                               depthLabel.TextColor = Colors.Black;
                                                               DepthOverlay.TextColor = Colors.Black;
                                                           }
                                                           

                                                       }
                                                   }
                                                   catch (Exception ex)
                                                   {
                                                       
                                                   }

                                               }
                                               catch (Exception ex)
                                               {
                                                   
                                               }   
                                           });
                                       
    }
    
    /// <summary>
    /// Starts tracking only when permission is already granted, so no prompt is shown, and only
    /// when not already listening, so reappearing while GPS runs does not restart it.
    /// CancellationToken.None means page exit does not cancel this start.
    /// </summary>
    private async Task CheckAndInitializeLocationServices()
    {

        try
        {
            if (await Microsoft.Maui.ApplicationModel.Permissions.CheckStatusAsync<Microsoft.Maui.ApplicationModel.Permissions.LocationWhenInUse>() == PermissionStatus.Granted
                && !Microsoft.Maui.Devices.Sensors.Geolocation.Default.IsListeningForeground)
            {
                await InitializeLocationTrackingAsync(CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Starts foreground GPS listening once location permission is granted.
    /// Throws a TimeoutException if listening has not started within 10 seconds.
    /// </summary>
    public async Task StartGpsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
                //check to make sure perm is granted
                if (await Microsoft.Maui.ApplicationModel.Permissions.CheckStatusAsync<Microsoft.Maui.ApplicationModel.Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
                {
                    //don't start services if they don't have permissions
                    return;
                }

            // Start GPS listening
            global::Microsoft.Maui.Devices.Sensors.Geolocation.Default.LocationChanged -= MyLocationPositionChanged;
            global::Microsoft.Maui.Devices.Sensors.Geolocation.Default.ListeningFailed -= MyLocationPositionError;
            
            // Removing before adding leaves exactly one subscription of each handler however often
            // this runs, since removing a handler that is not subscribed does nothing.
            global::Microsoft.Maui.Devices.Sensors.Geolocation.Default.LocationChanged += MyLocationPositionChanged;
            global::Microsoft.Maui.Devices.Sensors.Geolocation.Default.ListeningFailed += MyLocationPositionError;
            // Asks for the best accuracy with updates at least one second apart.
            var startRangingTask =
                global::Microsoft.Maui.Devices.Sensors.Geolocation.Default.StartListeningForegroundAsync(
                    new GeolocationListeningRequest
                    {
                        DesiredAccuracy = GeolocationAccuracy.Best,
                        MinimumTime = TimeSpan.FromSeconds(1)
                    });
            
            // If the caller's token is cancelled, this delay completes as cancelled, WhenAny
            // returns it, and the check below raises TimeoutException rather than
            // OperationCanceledException.
            var timeoutTask = Task.Delay(10000, cancellationToken);


            if (await Task.WhenAny(startRangingTask, timeoutTask) == timeoutTask)
            {
                throw new TimeoutException("GPS startup timed out");
            }
            // Awaiting the finished task again rethrows any exception it ended with.
            await startRangingTask;
            
        }
        catch (Exception ex)
        {
            // The bare throw keeps the original stack trace; InitializeLocationTrackingAsync
            // catches it.
            throw;
        }
    }

    /// <summary>
    /// Stops any current listening and waits 500 ms, starts GPS on the thread pool, then on the
    /// main thread marks the location layer as moving and starts the compass. A GPS timeout or
    /// failure is swallowed, but it also skips the main-thread step, so the layer and compass stay
    /// as they were.
    /// </summary>
    private async Task InitializeLocationTrackingAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Stop listening if already listening
            if (Microsoft.Maui.Devices.Sensors.Geolocation.Default.IsListeningForeground)
            {
                // Stopping does not remove the LocationChanged and ListeningFailed handlers;
                // StartGpsAsync removes and re-adds them.
                Microsoft.Maui.Devices.Sensors.Geolocation.Default.StopListeningForeground();
                await Task.Delay(500, cancellationToken); // Brief pause to let it stop cleanly
            }

            await Task.Run(async () => 
                           {
                               await StartGpsAsync(cancellationToken);
                           }, 
                           cancellationToken);
            MainThread.BeginInvokeOnMainThread(() =>
                                               {
                                                   try
                                                   {
                                                       mapView.MyLocationLayer.IsMoving = true;
                                                       // Guarded so the compass is started only when it is
                                                       // not already monitoring.
                                                       if (!Compass.IsMonitoring)
                                                       {
                                                           Compass.Start(SensorSpeed.Default);
                                                       }

                                                   }
                                                   catch (Exception ex)
                                                   {
                                                       //Do Nothing
                                                   }
                                               });
                                           

        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
        }
        
    }

    /// <summary>
    /// Runs on the background startup task. It reloads settings, shows and refreshes the map, then
    /// loads boundaries, logs, routes, waypoints, the grid and system labels before starting
    /// location sharing. UI steps are queued on the main thread. Steps outside the try block are
    /// unguarded, so an exception stops the sequence there.
    /// </summary>
    private async Task DelayedStart()
    {
        

        await _vm.LoadSettings();

        MainThread.BeginInvokeOnMainThread(() =>
                                           {
                                               // The map becomes visible only at this point in
                                               // startup.
                                               mapView.IsVisible = true;
                                               mapView.Refresh();
                                           });
        try
        {
            // Example: with AveragePositionCount 5 and an empty list of count 0, the counts differ
            // and a new empty list replaces it.
            if (_positionList.Count != _vm.settings.AveragePositionCount) 
                _positionList = new List<Location>();
        }
        catch (Exception ex)
        {
        }

        
        await LoadBoundaryLines();
        CheckDeviceOrientation();
            
        MainThread.BeginInvokeOnMainThread(() =>
                                           {
                                               // Sets the grid picker from the saved setting once
                                               // settings are loaded.
                                               GridPicker.SelectedItem = _vm.settings.GridEnabled;
                                               PopupStackLayout.BindingContext = _vm;
                                               TidePopupStackLayout.BindingContext = _vm;
                                           });
        
        CheckScreenLock();
        LoadLogs();
        LoadRoutes();
            
        DisplayWaypoints();
        DisplayGrid(1.609344);
        
        await Task.Delay(500);

        MainThread.BeginInvokeOnMainThread(() =>
                                           {
                                               // Runs after the 500 ms pause, so the colour picker
                                               // starts at its first entry once the grid above has
                                               // been drawn.
                                               GridSearchColorPicker.SelectedIndex =  0;
                                           });

        CreateSystemLabelLayer();
            
        // Location sharing starts only after the data layers and labels have been created.
        App.StartLocationShare();
        // Set last, so it is true only when every step above finished without throwing.
        _delayStartFinished = true;
    }

    /// <summary>
    /// Mirrors OnAppearing: removes its handlers, cancels pending startup work through the shared
    /// token, saves settings, hides menus and stops foreground GPS if it is running.
    /// </summary>
    protected override void OnDisappearing()
    { 
        base.OnDisappearing();
        
        //unsubscribe to event handlers
        DeviceDisplay.MainDisplayInfoChanged -= OnMainDisplayInfoChanged;
        App.LocationSharing.OnLocationMessageReceived -= LocationMsgReceived;
        App.LocationSharing.ChatMessageEventHandler -= ChatMsgReceived;
        App.NotificationHandler -= NotificationReceived;
        App.LocationSharing.OnWaypointRouteReceived -= WaypointRecieved;

        App.AISLocalMessageHandler -= LocationMsgReceived;
        App.NmeaMessageHandler -= NmeaPositionChanged;
        App.NmeaDeptHandler -= DepthChanged;

        // Cancel runs before Dispose so tasks waiting on the token see cancellation; nulling the
        // field makes OnAppearing create a new source.
        _onExitCancellation?.Cancel();
        _onExitCancellation?.Dispose();
        _onExitCancellation = null;
        
        _vm.SaveSettings();
        
        popupMenuView.IsVisible = false;
        TrackLineView.IsVisible = false;
        TideStationMenuView.IsVisible = false;
        
        // Clearing this flag stops the liability alert from showing again on later startups.
        App.PushLiabilityAlert = false;
        
        // The geolocation handlers are removed only inside this check, after listening stops.
        if (Microsoft.Maui.Devices.Sensors.Geolocation.Default.IsListeningForeground)
        {
            Microsoft.Maui.Devices.Sensors.Geolocation.Default.StopListeningForeground();
            Microsoft.Maui.Devices.Sensors.Geolocation.Default.LocationChanged -= MyLocationPositionChanged;
            Microsoft.Maui.Devices.Sensors.Geolocation.Default.ListeningFailed -= MyLocationPositionError;
        }
    }
}
