/*
 * Tracks the device's GPS position and compass heading on the map page, and records, shows and
 * exports track lines. StartGps subscribes MyLocationPositionChanged, which on the main thread
 * updates the location layer, App.CurrentPosition, speed in knots, the coordinate text, heading
 * and pin labels, then appends the fix to the rolling _positionList. While recording is on, a
 * timed loop turns App.CurrentPosition into a TrackPoint, adds a pin for it and stores it through
 * SqlDataStore. LoadTrackLines reads those points back to build the current-track polyline and
 * point layer. Pins are told apart only by their Tag text: "distancePoint", "UserShared",
 * "TrackPin-…" and "LogEntry".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrideZa.Models;
using BrideZa.ViewModels;
using BrideZa.Views.Modals;
using CoordinateSharp;
using Distance = CoordinateSharp.Distance;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Nts.Providers;
using Mapsui.Providers;
using Mapsui.Styles;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Maui;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;

namespace BrideZa.Views
{
    public partial class MapPage : ContentPage
    {
        /// <summary>
        /// Starts the GPS location tracking if location permissions are granted.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task StartGps()
        {
            // Each exception, whether the feature is unsupported, disabled or anything else, ends
            // in an alert instead of escaping the async method.
            try
            {
                var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                // CheckStatusAsync only reads the permission and never prompts, so when permission
                // is not granted this method does nothing and shows no message.
                if (status == PermissionStatus.Granted)
                {
                    var accuracy = GeolocationAccuracy.Best;
                    var minTime = TimeSpan.FromSeconds(1);
                    
                    // Stopping any running listener first lets StartGps be called again without
                    // two listeners running at once.
                    if (Geolocation.Default.IsListeningForeground)
                    {
                        Geolocation.Default.StopListeningForeground();
                    }

                    // Removing each handler before adding it leaves exactly one subscription, so
                    // calling StartGps repeatedly never makes one fix run the handler twice.
                    Geolocation.Default.LocationChanged -= MyLocationPositionChanged;
                    Geolocation.Default.ListeningFailed -= MyLocationPositionError;
                    Geolocation.Default.LocationChanged += MyLocationPositionChanged;
                    Geolocation.Default.ListeningFailed += MyLocationPositionError;
                    await Geolocation.Default.StartListeningForegroundAsync(
                        new GeolocationListeningRequest
                        {
                            DesiredAccuracy = accuracy,
                            MinimumTime = minTime,
                        });
                }
            }
            catch (FeatureNotSupportedException)
            {
                // Handle not supported on device exception
                await DisplayAlert("GPS Error", "Location services not supported on this device", "OK");
            }
            catch (FeatureNotEnabledException)
            {
                // Handle not enabled on device exception
                await DisplayAlert("GPS Error", "Location services are not enabled", "OK");
            }
            catch (Exception)
            {
                // Handle other exceptions
                await DisplayAlert("GPS Error", "Failed to initialize location tracking", "OK");
            }
        }

        /// <summary>
        /// Returns true only when the "always" permission ends up granted, and it only asks for
        /// that permission once "when in use" is already granted.
        /// </summary>
        private async Task<bool> RequestBackgroundLocationPermission()
        {
            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status != PermissionStatus.Granted)
                return false;

            // The prompt appears only when the check fails, so a user who already granted "always"
            // is never asked again.
            status = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
            if (status != PermissionStatus.Granted)
                status = await Permissions.RequestAsync<Permissions.LocationAlways>();

            return status == PermissionStatus.Granted;
        }

        /// <summary>
        /// Re-tunes a listener that is already running and does nothing when none is active; the
        /// event handlers stay attached because only the listening request changes.
        /// </summary>
        private async Task OptimizeForBackground()
        {
            if (!Geolocation.Default.IsListeningForeground)
                return;

            Geolocation.Default.StopListeningForeground();
            
            // Use lower accuracy in background to save battery
            await Geolocation.Default.StartListeningForegroundAsync(
                new GeolocationListeningRequest
                {
                    DesiredAccuracy = GeolocationAccuracy.Medium, // Lower accuracy in background
                    MinimumTime = TimeSpan.FromSeconds(30), // Update less frequently in background
                });
        }

        /// <summary>
        /// Puts back the Best accuracy and one-second interval that StartGps uses, again only when
        /// a listener is already running.
        /// </summary>
        private async Task OptimizeForForeground()
        {
            if (!Geolocation.Default.IsListeningForeground)
                return;

            Geolocation.Default.StopListeningForeground();
            
            // Use higher accuracy in foreground
            await Geolocation.Default.StartListeningForegroundAsync(
                new GeolocationListeningRequest
                {
                    DesiredAccuracy = GeolocationAccuracy.Best,
                    MinimumTime = TimeSpan.FromSeconds(1),
                });
        }

        /// <summary>
        /// A listening failure is only written to the console; the listener state and UI are left
        /// as they are.
        /// </summary>
        private void MyLocationPositionError(object sender, GeolocationListeningFailedEventArgs e)
        {
            Console.WriteLine($"Failed to get location info: {e.Error}");
        }

        /// <summary>
        /// All the work is posted to the main thread because it changes views, map layers and pins.
        /// </summary>
        private void MyLocationPositionChanged(object sender, GeolocationLocationChangedEventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // Update the location layer
                    mapView.MyLocationLayer.UpdateMyLocation(
                        new Position(e.Location.Latitude, e.Location.Longitude));

                    // Update the current position for use in other places
                    App.CurrentPosition = e.Location;

                    // Update the location accuracy
                    _vm.Accuracy = e.Location.Accuracy ?? 0.0;

                    // Update the speed
                    var position = new Position(e.Location.Latitude, e.Location.Longitude);
                    // The device reports speed in metres per second, and multiplying by 1.94384
                    // gives knots, rounded to two decimals: 5 m/s gives 9.7192, shown as 9.72. A
                    // missing speed counts as 0.
                    _currentSpeed = Math.Round((e.Location.Speed ?? 0) * 1.94384, 2);
                    speed.Text = _currentSpeed + "\nknts";

                    // Update the position display
                    var coordinate = new CoordinateSharp.Coordinate(
                        position.Latitude, 
                        position.Longitude, 
                        new CoordinateSharp.EagerLoad(false));
                    // Degree-decimal-minutes formatting applies to the Latitude and Longitude
                    // strings, which are shown one per line.
                    coordinate.FormatOptions.Format = CoordinateFormatType.Degree_Decimal_Minutes;
                    location.Text = $"{coordinate.Latitude}\n{coordinate.Longitude}";

                    // Update the direction
                    try
                    {
                        // The bearing is worked out from _positionList, which holds earlier fixes
                        // only, because the current fix is appended later by
                        // SavePreviousLocations.
                        var averageBearing = GetAverageBearing();
                        if (averageBearing.HasValue)
                        {
                            mapView.MyLocationLayer.UpdateMyDirection(averageBearing.Value, 0);
                            DrawHeadingLine(averageBearing.Value);
                        }
                    }
                    catch
                    {
                        // If the bearing calculation throws, the history is emptied so later fixes
                        // start a fresh average.
                        _positionList = new List<Microsoft.Maui.Devices.Sensors.Location>();
                    }

                    // Update the speed display
                    mapView.MyLocationLayer.UpdateMySpeed((e.Location.Speed ?? 0) * 1.94384);

                    // Update pin info
                    UpdatePinInfo();

                    // Update locations list
                    SavePreviousLocations(e.Location);

                    // Refresh the map
                    mapView.Refresh();
                }
                catch (Exception exception)
                {
                    // The exception is logged, then an alert is shown; choosing "Details" makes
                    // DisplayAlert return true, which opens a second alert with the message.
                    System.Console.WriteLine("Failed to update location: " + exception);
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        if(await DisplayAlert("Location Error", "Unable to update location information. If you continue to receive this please restart the app.", "Details", "Ok"))
                        {
                            await DisplayAlert("Error Details", exception.Message, "Ok");
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Refreshes the distance text of distance and shared pins at most once per second,
        /// measured from App.CurrentPosition.
        /// </summary>
        private void UpdatePinInfo()
        {
            // If the last refresh was at t = 10.0 s, a fix at 10.8 s is skipped and one at 11.2 s
            // refreshes the pins and resets the timestamp.
            if(_pinUpdatedTime.AddSeconds(1) < DateTime.Now)
            {
                _pinUpdatedTime = DateTime.Now;
                if(mapView.Pins.Count > 0)
                {
                    foreach (var pin in mapView.Pins)
                    {
                        // Any exception, such as a pin whose Tag is not a string, is swallowed for
                        // that pin only, and the loop goes on to the others.
                        try
                        {
                            // Distance pins get their whole label replaced. The "#.00" format
                            // drops a leading zero, so 0.5 nm shows as ".50nm" and 12.345 as
                            // "12.35nm".
                            if((string)pin.Tag == "distancePoint")
                            {
                                var pinPoint = new Microsoft.Maui.Devices.Sensors.Location(pin.Position.Latitude, pin.Position.Longitude);
                                Distance distance = GetDistanceBetweenPointandDevice(pinPoint, App.CurrentPosition);
                                lock (mapView.Pins)
                                {
                                    pin.Label = "Distance " + distance.NauticalMiles.ToString("#.00") + "nm";
                                }
                            }
                            else if(((string)pin.Tag).Contains("UserShared"))
                            {
                                // Shared pins keep their other text, and only the distance line
                                // inside Address is rewritten.
                                var pinPoint = new Microsoft.Maui.Devices.Sensors.Location(pin.Position.Latitude, pin.Position.Longitude);
                                Distance distance = GetDistanceBetweenPointandDevice(pinPoint, App.CurrentPosition);

                                lock (mapView.Pins)
                                {
                                    // Address is rebuilt line by line: a line with "Distance" gets
                                    // the new value, a "knts" line is kept with no trailing
                                    // newline, and every other line is kept with one.
                                    // "Boat\nDistance: 1.20nm\n5 knts" keeps its order with only
                                    // the middle line changed.
                                    List<string> pinProps = pin.Address.Split("\n").ToList();
                                    string Label = "";
                                    foreach (string pinProp in pinProps)
                                    {
                                        if (pinProp.Contains("Distance"))
                                        {
                                            Label += "Distance: " + distance.NauticalMiles.ToString("#.00") + "nm\n";
                                        }
                                        else if (pinProp.Contains("knts"))
                                        {
                                            Label += pinProp;
                                        }
                                        else
                                            Label += pinProp + "\n";
                                    }
                                    pin.Address = Label;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            
                        }
                    }
                }
            }

        }

        private void MapView_PinClicked(object? sender, PinClickedEventArgs e)
        {
           
        }

        /// <summary>
        /// Keeps a rolling window of the latest AveragePositionCount fixes: with a count of 3,
        /// [a,b,c] plus d becomes [b,c,d]. Nothing is stored when settings or the position is null.
        /// </summary>
        private void SavePreviousLocations(Microsoft.Maui.Devices.Sensors.Location position)
        {
            if (_positionList is null)
                _positionList = new List<Microsoft.Maui.Devices.Sensors.Location>();

            if (_vm?.settings != null && position != null && _vm.settings != null)
            {
                if (_positionList.Count < _vm.settings.AveragePositionCount)
                {
                    _positionList.Add(position);
                }
                else
                {
                    _positionList.RemoveAt(0);
                    _positionList.Add(position);
                }
            }
        }

        /// <summary>
        /// Splits the circle into 45° sectors around each compass point. Any value outside the
        /// listed open ranges, including 0–22.5 and 337.5–360, returns " N". One-letter results
        /// carry a leading space, so every result is two characters wide: 100 gives " E".
        /// </summary>
        private string GetCompassCardinality(double correctedHeading)
        {
            if (22.5 < correctedHeading && correctedHeading < 67.5)
                return " NE";
            if (67.5 < correctedHeading && correctedHeading < 112.5)
                return " E";
            if (112.5 < correctedHeading && correctedHeading < 157.5)
                return "SE";
            if (157.5 < correctedHeading && correctedHeading < 202.5)
                return " S";
            if (202.5 < correctedHeading && correctedHeading < 247.5)
                return "SW";
            if (247.5 < correctedHeading && correctedHeading < 292.5)
                return " W";
            if (292.5 < correctedHeading && correctedHeading < 337.5)
                return "NW";
            else
                return " N";
        }


        /// <summary>
        /// Subtracts the calibration offset from the magnetic heading and adds 360 when the result
        /// is negative. A reading of 10 with offset 25 gives -15, then 345, shown as "345" and "
        /// N".
        /// </summary>
        private void Compass_ReadingChanged(object? sender, CompassChangedEventArgs e)
        {
            _correctedHeading = e.Reading.HeadingMagneticNorth - _compassOffset;
            if (_correctedHeading < 0)
                _correctedHeading = 360 + _correctedHeading;


            var cordinality = GetCompassCardinality(_correctedHeading);
            App.CorrectedHeading = Math.Round(_correctedHeading, 0);
            direction.Text = $"{Math.Round(_correctedHeading, 0)}\n{cordinality}";
        }
        

        /// <summary>
        /// Each tap toggles follow mode through StartFollow.
        /// </summary>
        private void FollowMeEnabled(object? sender, EventArgs e)
        {
         
            StartFollow();
        }


        /// <summary>
        /// A call while following, or with forceOff, switches following off. Otherwise it switches
        /// on, shows a toast (a failure there is ignored) and runs a loop until _follow is cleared.
        /// The loop ends on its next check after another call clears the flag.
        /// </summary>
        private async void StartFollow(bool forceOff = false)
        {
            if (_follow||forceOff)
            {
                _follow = false;
            }
            else
            {
                _follow = true;
                try
                {
                    App.ShowToast("Follow Me Enabled");
                }
                catch (Exception)
                {

                }
            }

            while (_follow)
            {
                // Setting the flag false and then true makes the map re-centre on the device every
                // 300 ms.
                mapView.MyLocationFollow = false;
                mapView.MyLocationFollow = true;
                await Task.Delay(300);
            }
        }

        /// <summary>
        /// Records one track point every TrackLineInterval seconds. Both flags are re-read on each
        /// pass, so clearing either stops the loop after the current delay.
        /// </summary>
        private async void StartTrackMonitor()
        {
            while (_continueTrackMonitor && _vm.settings.TracklinesEnabled)
            {
                // Points are grouped under the current track's GUID, so the current track must be
                // set before the monitor starts.
                SaveTrackLinePosition(_currentTrack.GUID, _currentTrack.Name);
                await Task.Delay(TimeSpan.FromSeconds(_vm.settings.TrackLineInterval));
            }
        }

        /// <summary>
        /// Only a switch turned on starts a monitor; turning it off ends the loop through the
        /// TracklinesEnabled check.
        /// </summary>
        private void TracklinesEnabled_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Switch.IsToggled) && ((Switch)sender).IsToggled)
                StartTrackMonitor();
        }

        /// <summary>
        /// Takes a snapshot of App.CurrentPosition together with the last speed in knots from
        /// MyLocationPositionChanged. Course is used as the heading, and a missing course or
        /// accuracy becomes 0.
        /// </summary>
        private void SaveTrackLinePosition(string group = "Default", string name = "Default")
        {
            TrackPoint position = new TrackPoint()
            {
                Lat = App.CurrentPosition.Latitude,
                Lng = App.CurrentPosition.Longitude,
                TrackGUID = group,
                Name = name,
                Time = DateTime.Now,
                Speed = _currentSpeed,
                Heading = App.CurrentPosition.Course??0,
                Accuracy = App.CurrentPosition.Accuracy??0,
            };
            // The pin is drawn right away, and the point is also persisted so LoadTrackLines and
            // SaveTrackLine_Clicked can read it back by GUID.
            AddTrackPointToMap(_currentTrack.GUID,position);
            _vm.SqlDataStore.AddTrackPoint(position);
        }

        /// <summary>
        /// The tapped item's TrackLines object, passed as the gesture parameter, becomes the
        /// current track, and its points are redrawn.
        /// </summary>
        private void TrackLine_tapped(object? sender, EventArgs e)
        {

            TrackLineView.IsVisible = false;
            popupMenuView.IsVisible = false;
            var evemt = (TappedEventArgs)e;
            _currentTrack = (TrackLines)evemt.Parameter;
            LoadTrackNameDescription();
            DisplayAlert("Track Line", "Track line " + _currentTrack.Name + " has been loaded", "Ok");
        }

        /// <summary>
        /// An empty or whitespace name cancels. Otherwise the point list is reloaded from the SQL
        /// store by GUID, so the saved track holds every recorded point and not only those in
        /// memory.
        /// </summary>
        private async void SaveTrackLine_Clicked(object? sender, EventArgs e)
        {
            var name = await DisplayPromptAsync("Save Track", "Track name", initialValue: _currentTrack.Name);
            if (string.IsNullOrWhiteSpace(name))
                return;
            _currentTrack.Name = name;
            _currentTrack.TrackPoint = (await _vm.SqlDataStore.GetTrackLinePoints(_currentTrack.GUID)).ToList();
            _vm.SaveTrackLine(_currentTrack);
            popupMenuView.IsVisible = false;
        }

        private async void LoadTrack_Clicked(object sender, EventArgs e)
        {
            // The local variable has the same name as the list view, which is why the assignment
            // below needs "this." to reach the view.
            var TrackLineList = (await _vm.LoadTrackLines());
            this.TrackLineList.ItemsSource = TrackLineList;
            TrackLineView.IsVisible = true;
            popupMenuView.IsVisible = false;
        }

        /// <summary>
        /// Writes the track as GeoJSON to the documents folder under the track's name, replacing
        /// any file with that name, then opens the system share sheet for it as application/json.
        /// </summary>
        private async void ExportTrack_Clicked(object sender, EventArgs e)
        {
            string json =  _currentTrack.ExportGeoJson();
            var fileName = _currentTrack.Name + ".json";

            // Combine the path with the file name to create the complete file path
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), fileName);



            File.WriteAllText(path, json);

            var shareFileRequest = new ShareFileRequest
            {
                Title = _currentTrack.Name,
                File = new ShareFile(path, "application/json")
            };
            await Share.RequestAsync(shareFileRequest);
        }

        /// <summary>
        /// Removes the track pins and starts a new empty TrackLines with its own fields; stored
        /// points and the polyline are not touched here.
        /// </summary>
        private void ResetTrack_Clicked(object sender, EventArgs e)
        {
            RemoveTrackPins();
            _currentTrack = new TrackLines();
            popupMenuView.IsVisible = false;
            DisplayAlert("Track Line", "Track lines have been reset", "Ok");
        }

        private void CloseTrackMenu_Tapped(object? sender, EventArgs e)
        {
            TrackLineView.IsVisible = false;
        }

        /// <summary>
        /// Any property change on the switch redraws the track from current settings.
        /// </summary>
        private void DisplayTrackLines_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            LoadTrackLines();
        }

        /// <summary>
        /// Registers a handler; when TrackLinesList sends "GetTrackLine" with a GUID, that track is
        /// looked up and loaded as the current one on the main thread.
        /// </summary>
        private async void EditTrackLine_Tapped(object? sender, EventArgs e)
        {
            MessagingCenter.Subscribe<TrackLinesList, string>(this, "GetTrackLine", (a,trackLineGuid) =>
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    var track = await _vm.datastore.FindTrackline(trackLineGuid);
                    _currentTrack = track;
                    LoadTrackNameDescription();
                });
            });
        }

        private void LoadTrackNameDescription()
        {
            // The loaded track is the current one: its pins and line replace the earlier track's.
            RemoveTrackPins();
            // Locking the Drawables collection while removing the old "CurrentTrackLine" lets
            // LoadTrackLines build a new polyline instead of appending to the old one.
            lock (mapView.Drawables)
                mapView.Drawables.Remove(mapView.Drawables.FirstOrDefault(a => a.Label == "CurrentTrackLine"));
            // Pins are added from the track's in-memory points, while LoadTrackLines draws the
            // line from the points stored under its GUID.
            foreach (var point in _currentTrack.TrackPoint)
                AddTrackPointToMap(_currentTrack.GUID, point);
            LoadTrackLines();
        }

        /// <summary>
        /// Adds a pin only when point display is on. Its "TrackPin-" tag is what RemoveTrackPins
        /// matches, and a point at a position that already has a pin is skipped, so repeated points
        /// don't stack.
        /// </summary>
        private void AddTrackPointToMap(string trackLineName, TrackPoint point)
        {   
            try
            {
                if(_vm.settings.TrackLinesDisplayPoint)
                {
                     DateTime time = point.Time;
                     var pin = new Pin(mapView)
                     {
                        Label = time.ToShortTimeString() + " - " + time.ToShortDateString(),
                        Position = new Position(point.Lat, point.Lng),
                        Address = $"Speed: {point.Speed }\nHeading: {point.Heading}",
                        Type = PinType.Pin,
                        Scale = 0.5f,
                        Anchor = new Microsoft.Maui.Graphics.Point(0, 0),
                        Transparency = 0.5f,
                        RotateWithMap = true,
                        Color = Colors.Gray,
                        Tag = "TrackPin-"+trackLineName,
                     };
                    // The subtitle uses the same font size and colour as the pin, and the callout
                    // stays upright while the map rotates.
                    pin.Callout.TitleFontSize = _vm.settings.PinFontSize;
                    pin.Callout.RotateWithMap = false;
                    pin.Callout.IsClosableByClick = true;
                    pin.Callout.Type = CalloutType.Detail;
                    pin.Callout.Color = pin.Color;
                    pin.Callout.SubtitleFontSize = pin.Callout.TitleFontSize;
                    pin.Callout.SubtitleFontColor = Colors.Black;
                    pin.Callout.SubtitleTextAlignment = TextAlignment.Center;
                
                    // Clicking the callout hides it and marks the click handled, so the map does
                    // not process it further.
                    pin.Callout.CalloutClicked += delegate (object s, CalloutClickedEventArgs e)
                    {
                        e.Handled = true;
                        ((Callout)s).Pin.HideCallout();
                    };
                    var pinCount = mapView.Pins.Where(e => e.Position == pin.Position).Count();
                    if (pinCount == 0)
                    {
                        mapView.Pins.Add(pin);
                    }
                }

            }
            catch (Exception)
            {

            }
     
        }

        /// <summary>
        /// First adds a "TrackLines" tile layer. Then, when a current track and settings exist, it
        /// reads the track's stored points and brings the polyline and point layer in line with the
        /// display settings.
        /// </summary>
        private async void LoadTrackLines()
        {
            try
            {
                List<IFeature> features = new List<IFeature>();
                // The layer starts with a single point feature at a default MPoint, wrapped in a
                // geometry-simplifying provider and rendered through a rasterizing tile layer.
                var seedPointFeature = new PointFeature(new MPoint());
                features.Add(seedPointFeature);
                var GeometrySimplifyProvider = new Layer("TrackLines")
                {
                    DataSource = new GeometrySimplifyProvider(
                        new MemoryProvider(features)),
                };
                var test = new RasterizingTileLayer(GeometrySimplifyProvider);

                mapView.Map.Layers.Add(test);
                mapView.Map.Layers.FindLayer("TrackLines");
            }
            catch (Exception)
            {
                return;
            }
            
            if (_currentTrack == null)
                return;
            try
            {
                if (_vm.settings == null)
                    return;
                var trackingPoints = new List<TrackPoint>();
                // The store is queried only when points or the line are displayed; otherwise the
                // list stays empty.
                if(_vm.settings.TrackLinesDisplayPoint || _vm.settings.TrackLinesDisplayLine)
                {
                     trackingPoints = (await _vm.SqlDataStore.GetTrackLinePoints(_currentTrack.GUID)).ToList();
                }


                try
                {
                    if (_vm.settings.TrackLinesDisplayLine)
                    {
                        var tracklineLabel = "CurrentTrackLine";
                        // If the polyline already exists, only positions it lacks are appended, so
                        // repeated calls grow the line without rebuilding it. New positions are
                        // collected first and then added under the lock.
                        var exisitingDrawable = mapView.Drawables.Where(a => a.Label.Equals(tracklineLabel));
                        if (exisitingDrawable.Count() > 0)
                        {
                            var exisitingLine = (Polyline)exisitingDrawable.FirstOrDefault();
                            var newPositions = new List<Position>();
                            foreach (var point in trackingPoints)
                            {
                                Position position = new Position(point.Lat, point.Lng);
                                if (!exisitingLine.Positions.Contains(position))
                                {
                                    newPositions.Add(position);
                                }
                            }
                            lock (mapView.Drawables)
                            {
                                foreach (var pos in newPositions)
                                {
                                    exisitingLine.Positions.Add(pos);
                                }
                            }
                        }
                        else
                        {
                            // Built only when no "CurrentTrackLine" exists yet; its colour is
                            // parsed from the ARGB string in settings.
                            var drawable = new Polyline()
                            {
                                StrokeWidth = 4,
                                StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb(_vm.settings.TrackLineColor),
                                IsClickable = true,
                                Label = tracklineLabel,
                                Tag = tracklineLabel
                            };
                            if (drawable is Polyline polyLine)
                            {
                                foreach (var point in trackingPoints)
                                {
                                    polyLine.Positions.Add(new Position(point.Lat, point.Lng));
                                }
                            }
                            lock (mapView.Drawables)
                            {
                                mapView.Drawables.Add(drawable);
                            }
                        }

                    }
                    else
                    {
                        // With line display off, the current-track polyline is removed from the
                        // map.
                        lock (mapView.Drawables)
                        {
                            var layers = mapView.Drawables.Where(a => a.Label.Equals("CurrentTrackLine"));
                            mapView.Drawables.Remove(layers.FirstOrDefault());
                        }

                    }
                }
                catch(Exception){ }

                try
                {
                    if (_vm.settings.TrackLinesDisplayPoint)
                    {
                        // If a "TrackPoints" layer already exists, the method returns, so that
                        // layer is built once from the points present at that moment.
                        foreach (var layer in mapView.Map.Layers)
                        {
                            if (layer.Name == "TrackPoints")
                            {
                                return;
                            }
                        }

                        var trackingPointFeature = new List<Mapsui.MPoint>();
                        foreach (var point in trackingPoints)
                        {
                            // Each latitude and longitude is turned into Mapsui map coordinates
                            // before it becomes a point feature.
                            trackingPointFeature.Add(new Mapsui.MPoint(new Position(point.Lat, point.Lng).ToMapsui()));
                        }
                        mapView.Map.Layers.Add(new MemoryLayer
                        {
                            Name = "TrackPoints",
                            Features = trackingPointFeature.Select(p => (IFeature)new PointFeature(p)).ToList(),
                        });
                    }
                    else
                    {
                        // With point display off, every "TrackPoints" layer is removed along with
                        // the track pins.
                        foreach (var trackPointsLayer in mapView.Map.Layers.FindLayer("TrackPoints").ToList())
                            mapView.Map.Layers.Remove(trackPointsLayer);
                        RemoveTrackPins();
                    }
                }
                catch { }

            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Matching pins are collected first and removed afterwards, because removing items from
        /// mapView.Pins while enumerating it would break the enumeration.
        /// </summary>
        private void RemoveTrackPins()
        {
            var pinsToRemove = new List<Pin>();
            foreach (var pin in mapView.Pins)
            {
                if (((string)pin.Tag).Contains("TrackPin"))
                {
                    pinsToRemove.Add(pin);
                }
            }
            foreach (var pin in pinsToRemove)
            {
                mapView.Pins.Remove(pin);
            }
        }

        /// <summary>
        /// Logs are reloaded only after the page's delayed startup has finished.
        /// </summary>
        private void DisplayLogsSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            if(_delayStartFinished)
                LoadLogs();
        }
        /// <summary>
        /// Uses the same collect-then-remove pattern as RemoveTrackPins, matching pins whose Tag
        /// contains "LogEntry".
        /// </summary>
        private void RemoveLogEntryPins()
        {
            var pinsToRemove = new List<Pin>();
            foreach (var pin in mapView.Pins)
            {
                if (((string)pin.Tag).Contains("LogEntry"))
                {
                    pinsToRemove.Add(pin);
                }
            }
            foreach (var pin in pinsToRemove)
            {
                mapView.Pins.Remove(pin);
            }
        }
    }
}
