/*
 * Edits one log entry: Shell navigation passes the entry as JSON plus a new-entry flag, the view
 * model is initialized from it, and tide and weather data are loaded for it. Buttons and swipes
 * change the view model's catch list or open Shell routes (a popup map, a tide view, a counter
 * popup, an image viewer), passing state in query strings. Replies from those pages arrive as
 * messenger messages, handled in RegisterMessengers, that update the entry's location, tide
 * station, catch positions or counts. The picker-selection handler relies on Button_Clicked having
 * stored the button first, and saving copies the picker's time onto the entry before the view
 * model saves.
 */
using BrideZa.Models;
using BrideZa.ViewModels;
using BrideZa.Views.Modals;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using Syncfusion.Maui.Picker;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Web;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace BrideZa.Views;

public partial class LogEntryPage : ContentPage, IQueryAttributable
{
    /// <summary>
    /// Created in the constructor and used as the BindingContext; every handler reads and writes
    /// the entry through it, mostly via LogEntryVar and CatchList.
    /// </summary>
    public EditLogEntryPageViewModel vm;
    public TimeSpan time;

    /// <summary>
    /// Stays false until one second after the page first appears and is never reset, so
    /// DatePicker_DateSelected ignores any date change raised before then.
    /// </summary>
    public bool DelayedStart;

    public LogEntryPage()
    {
        InitializeComponent();
        NavigationPage.SetHasBackButton(this, false);
        BindingContext = vm = new EditLogEntryPageViewModel();
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        try
        {
            if (query.ContainsKey("logEntry") && query.ContainsKey("isNew"))
            {
                // The entry arrives URL-encoded JSON in a string query value; it is decoded before
                // Newtonsoft deserializes it. Both keys must be present or the page keeps its
                // current data. Callers send the JSON escaped, so '&', '+' (a time zone offset) and
                // '#' in it arrive intact.
                String json = Uri.UnescapeDataString((string)query["logEntry"]);
                // bool.Parse accepts only "True" or "False" (any case); other text throws, which
                // lands in the catch below before Initialize runs, so nothing is applied.
                var isNew = bool.Parse((string)query["isNew"]);
                // Deserialize the JSON string to LogEntry.
                var log = JsonConvert.DeserializeObject<LogEntry>(json);
                // Cleared once read: Shell hands the same query back when a page this one opened
                // closes, and applying it again would replace the edits with the first copy.
                query.Clear();

                vm.Initialize((LogEntry)log, isNew);

                // The picker shows only the time of day; SaveLog later puts the picker's time back
                // onto the entry's date.
                if (DatetimePicker is not null)
                {
                    DatetimePicker.Time = log.DateTicks.TimeOfDay;
                }

                // Both loads are async void and not awaited, so they run on while the rest of this
                // method finishes; OnAppearing starts them again too.
                LoadTides();
                LoadWeather();
                // The tide frame is made visible only when both coordinates are set; otherwise it
                // is left as it is.
                if (log.Lat != null)
                {
                    if (log.Lng != null)
                    {
                        if (TideFrame is not null)
                            TideFrame.IsVisible = true;
                    }
                }
            }
        }
        catch (Exception ex)
        {

        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so returning from the camera or a popup reloads photos, tides
        // and weather.
        vm.LoadPhotos();
        DelayedStartTimer();
        LoadTides();
        LoadWeather();
        // Subscriptions are made here and dropped when the page leaves the stack, so the popup
        // map's answer (sent as it closes, before this page appears again) is not lost; repeated
        // visits do not stack handlers.
        WeakReferenceMessenger.Default.UnregisterAll(this);
        RegisterMessengers();

    }

    /// <summary>
    /// Fire-and-forget: the caller does not wait, and the flag flips one second later.
    /// </summary>
    private async void DelayedStartTimer()
    {
        await Task.Delay(1000);
        DelayedStart = true;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Still being in the stack means another page was pushed over this one, so handlers stay
        // registered for its replies; once popped, they are removed.
        if (!Navigation.NavigationStack.Contains(this))
            WeakReferenceMessenger.Default.UnregisterAll(this);
    }

    async void LoadTides()
    {
        await vm.LoadTideInfo();
        // The expander is laid out again so its content takes the size of the newly loaded tide
        // data.
        TidesExpander.ForceLayout();
    }

    async void LoadWeather()
    {
        await vm.GetWeather();
    }

    async void SaveandExit()
    {
        try
        {
            // A failed save shows its message and returns before the success sheet, leaving the
            // page open.
            await vm.SaveLogEntry();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Log not saved: " + ex.Message, "Ok");
            return;
        }
        // Only the "Exit" choice pops one level with ".."; any other result keeps the page open.
        var result = await DisplayActionSheet("Saved", "Log saved successfully", "Exit", "Stay Here");
        if (result == "Exit")
        {
            await Shell.Current.GoToAsync("..");
        }
    }

    void SaveLog(object sender, EventArgs e)
    {
        // Keeps the entry's date and replaces its time: an entry at 14:00 with the picker at 06:30
        // becomes 06:30 on the same day. This must run before SaveandExit so the saved entry
        // carries the picker's time.
        vm.LogEntryVar.DateTicks = vm.LogEntryVar.DateTicks.Date.Add(DatetimePicker.Time.Value);
        SaveandExit();
    }

    void NewCatchClicked(object sender, EventArgs e)
    {
        // A new catch's Name is prefilled with the entry's District when one is set.
        if(vm.LogEntryVar.District != null)
        {
            vm.CatchList.Add(new Catch()
            {
                Name = vm.LogEntryVar.District
            });
        }
        else
        {
            vm.CatchList.Add(new Catch());
        }

        // Layout is forced first so the new row exists at its size before the scroll to the end;
        // the scroll is not awaited.
        ScrollHolder.ForceLayout();
        ScrollHolder.ScrollToAsync(StackedCatches, ScrollToPosition.End, true);
    }

    void NewSetClicked(object sender, EventArgs e)
    {
        // Same as NewCatchClicked, except the added catch has Type "Set".
        if (vm.LogEntryVar.District != null)
        {
            vm.CatchList.Add(new Catch()
            {
                Name = vm.LogEntryVar.District,
                Type = "Set"
            });
        }
        else
        {
            vm.CatchList.Add(new Catch()
            {
                Type = "Set"
            });
        }

        ScrollHolder.ForceLayout();
        ScrollHolder.ScrollToAsync(StackedCatches, ScrollToPosition.End, true);
    }

    void DeleteCatchClicked(object sender, EventArgs e)
    {
        var menuitem = sender as MenuItem;
        // The menu item's CommandParameter is the row's Catch; removing it from the observable
        // list removes the row.
        vm.CatchList.Remove((Catch)menuitem.CommandParameter);
    }

    void Count_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any property change raised by a count control recomputes the view model's catch totals.
        vm.CatchChanged();
    }

    async void LoadMapView(object sender, EventArgs e)
    {
        // Catches are sent to the map as escaped JSON in the query string so it can draw them
        // (Shell would read a '+' in their dates as a space).
        var count = JsonSerializer.Serialize(vm.LogEntryVar.Catches);

        // With both coordinates set, the map opens at the entry's position (position=True, lat,
        // lng); otherwise it opens with no position. In both cases it gets the track line GUID and
        // the catches.
        if (vm.LogEntryVar.Lat != null && vm.LogEntryVar.Lng != null)
        {
            var getLocation = "PopupMapModal";
            var parameters = $"./{getLocation}?messagesString=GetLocation&position=True&lat={vm.LogEntryVar.Lat}&lng={vm.LogEntryVar.Lng}" +
                            $"&tracklinesGUID={vm.LogEntryVar.TrackLineGUID}" +
                            $"&catches={Uri.EscapeDataString(count)}";
            await Shell.Current.GoToAsync(parameters);
        }
        else
        {
            var getLocation = "PopupMapModal";
            var parameters = $"./{getLocation}?messagesString=GetLocation" +
                            $"&tracklinesGUID={vm.LogEntryVar.TrackLineGUID}" +
                            $"&catches={Uri.EscapeDataString(count)}";
            await Shell.Current.GoToAsync(parameters);
        }
    }

    private void RegisterMessengers()
    {
        // An unchanged position does nothing. Otherwise cached weather is cleared before the new
        // coordinates are stored and LoadWeather runs, so the old spot's weather is not kept on
        // the entry.
        WeakReferenceMessenger.Default.Register<LocationMessage>(this, (r, m) =>
        {
            Mapsui.UI.Maui.Position coords = m.Value;

            if (vm.LogEntryVar.Lat == coords.Latitude && vm.LogEntryVar.Lng == coords.Longitude){}
            else
            {
                vm.LocationChanged = true;
                vm.LogEntryVar.Weather = null;
                vm.LogEntryVar.Lat = coords.Latitude;
                vm.LogEntryVar.Lng = coords.Longitude;
                TideFrame.IsVisible = true;
                LoadWeather();
                LoadTides();
            }
        });

        // Tides reload only when the station name differs from the entry's current one.
        WeakReferenceMessenger.Default.Register<TideStationMessage>(this, (r, m) =>
        {
            string name = m.Value;

            if(vm.LogEntryVar.TideStation != name)
            {
                vm.LogEntryVar.TideStation = name;
                TideFrame.IsVisible = true;
                LoadTides();
            }
        });

        WeakReferenceMessenger.Default.Register<CatchLocationMessage>(this, (r, m) =>
        {
            // The message carries the catch's GUID with its new position; a GUID not in the list
            // is ignored.
            var (guid, position) = m.Value;

            var CurrentCatch = vm.CatchList.FirstOrDefault(c => c.GUID == guid);
            if (CurrentCatch != null)
            {
                if (CurrentCatch.Lat != position.Latitude || CurrentCatch.Lng != position.Longitude)
                {
                    CurrentCatch.Lat = position.Latitude;
                    CurrentCatch.Lng = position.Longitude;
                }
            }
        });

        WeakReferenceMessenger.Default.Register<CatchCountUpdatedMessage>(this, (r, m) =>
        {
            // The counter answers with its own copy of the catch, which takes the place of the one
            // with the same GUID so its row shows the new count; the totals are then recomputed.
            var CurrentCatch = vm.CatchList.FirstOrDefault(c => c.GUID == m.Value.GUID);
            if (CurrentCatch != null)
            {
                // Replacing through the indexer keeps the catch in the same place in the list.
                vm.CatchList[vm.CatchList.IndexOf(CurrentCatch)] = m.Value;
                vm.CatchChanged();
            }
        });
    }

    private void LoadMessenger()
    {
        // Subscribes to MessagingCenter "GetLocation" messages from PopupMapModal and handles them
        // the same way as the LocationMessage handler above.
        MessagingCenter.Subscribe<PopupMapModal, Mapsui.UI.Maui.Position>(this, "GetLocation", (sender, Position) =>
        {
            if(vm.LogEntryVar.Lat == Position.Latitude && vm.LogEntryVar.Lng == Position.Longitude)
            {
            }
            else
            {
                vm.LocationChanged = true;
                vm.LogEntryVar.Weather = null;
                vm.LogEntryVar.Lat = Position.Latitude;
                vm.LogEntryVar.Lng = Position.Longitude;
                TideFrame.IsVisible = true;
                LoadWeather();
                LoadTides();
            }
        });
    }

    void Icon_Tapped(object sender, EventArgs e)
    {
        // The tapped icon's Name becomes the entry's icon, the options are rebuilt, and the list
        // scrolls to the view model's IconIndex (group index -1, ungrouped) so the selection is
        // visible.
        var tappedE = ((TappedEventArgs)e).Parameter as LogIcons;

        vm.LogEntryVar.IconSource = tappedE.Name;
        vm.LoadIconOptions();
        IconCollection.ScrollTo(vm.IconIndex, -1, ScrollToPosition.MakeVisible, true);
    }

    void IconExpander_Tapped(object sender, EventArgs e)
    {
        try
        {
            // Any exception from scrolling is ignored, so the expander still opens.
            IconCollection.ScrollTo(vm.IconIndex, -1, ScrollToPosition.MakeVisible, true);
        }catch(Exception ex)
        {

        }

    }

    async void SwipeGestureRecognizer_Swiped(object sender, SwipedEventArgs e)
    {
        // The arguments are title, cancel "No" and destruction "Delete"; only "Delete" removes the
        // catch passed as the gesture's parameter.
        var action = await DisplayActionSheet("Would you like to delete this catch log?", "No", "Delete");

        if (action == "Delete")
            vm.CatchList.Remove((Catch)e.Parameter);
    }

    /// <summary>
    /// A new two-item collection is built on every read, so changes made to a returned instance are
    /// not kept.
    /// </summary>
    public ObservableCollection<string> CatchOptions => new()
    {
        "Delivery",
        "Set"
    };

    /// <summary>
    /// The button whose picker was opened most recently; PickerList_Closed writes the selection
    /// back to it.
    /// </summary>
    Button currentButton;

    private void Button_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Store the clicked button for later reference
            currentButton = (Button)sender;

            // Show the picker based on the button ID or some other identifier
            if (currentButton.CommandParameter is SfPicker specificPicker)
            {
                specificPicker.IsOpen = true;
            }
            else
            {
                // Determine which picker to show based on button ID or some other identifier
                var pickerId = currentButton.Id.ToString();
                var pickerName = "PickerList"; // This could come from a binding or command parameter
                if (this.FindByName(pickerName) is SfPicker targetPicker)
                {
                    targetPicker.IsOpen = true;
                }
            }
        }
        catch (Exception ex)
        {

        }
    }

    private void PickerList_Closed(object sender, EventArgs e)
    {
        try
        {
            // Get the selected value from the picker
            if (sender is not SfPicker picker)
                return;
                
            // Only the first column is read. Its ItemsSource is tried as a string collection, then
            // IList, then an object sequence; an index at or past the end leaves the value null
            // and nothing changes. For a column listing "Delivery" and "Set", index 1 yields
            // "Set".
            if (picker.Columns != null && picker.Columns.Count > 0)
            {
                var column = picker.Columns[0];
                if (column.SelectedIndex >= 0)
                {
                    // Get the selected value from the column's ItemsSource
                    string selectedValue = null;
                    
                    if (column.ItemsSource is ObservableCollection<string> stringCollection)
                    {
                        if (column.SelectedIndex < stringCollection.Count)
                        {
                            selectedValue = stringCollection[column.SelectedIndex];
                        }
                    }
                    else if (column.ItemsSource is System.Collections.IList list)
                    {
                        if (column.SelectedIndex < list.Count)
                        {
                            selectedValue = list[column.SelectedIndex]?.ToString();
                        }
                    }
                    else if (column.ItemsSource is System.Collections.Generic.IEnumerable<object> enumerable)
                    {
                        int index = 0;
                        foreach (var item in enumerable)
                        {
                            if (index == column.SelectedIndex)
                            {
                                selectedValue = item?.ToString();
                                break;
                            }
                            index++;
                        }
                    }

                    // The button text is set directly, and a Catch bound to the button gets the
                    // value as its Type, followed by recomputed totals and a re-measure of the
                    // catch stack.
                    if (selectedValue != null && currentButton != null)
                    {
                        // Update the button text directly
                        currentButton.Text = selectedValue;
                        
                        // If this button is bound to a Catch object, update the binding directly
                        if (currentButton.BindingContext is Catch currentCatch)
                        {
                            currentCatch.Type = selectedValue;
                            vm.CatchChanged();
                        }

                        // Force layout update to ensure UI refreshes
                        ((Microsoft.Maui.IView)StackedCatches).InvalidateMeasure();
                    }
                }
            }
        }
        catch (Exception ex)
        {

        }
    }

    void DeleteCatch_Invoked(object sender, EventArgs e)
    {
        var tappedE = ((SwipeItem)sender).CommandParameter as Catch;

        // Swipe deletion goes through the view model's DeleteCatch rather than removing from
        // CatchList here.
        vm.DeleteCatch(tappedE);
    }

    private async void SelectTideStation_Clicked(object sender, EventArgs e)
    {
        // Opens the same map route as LoadMapView, with messagesString=TideStations and no catches
        // or track lines.
        if (vm.LogEntryVar.Lat != null && vm.LogEntryVar.Lng != null)
        {
            var getLocation = "PopupMapModal";
            var parameters = $"./{getLocation}?messagesString=TideStations&position=True&lat={vm.LogEntryVar.Lat}&lng={vm.LogEntryVar.Lng}";
            await Shell.Current.GoToAsync(parameters);
        }
        else
        {
            var getLocation = "PopupMapModal";
            var parameters = $"./{getLocation}?messagesString=TideStations";
            await Shell.Current.GoToAsync(parameters);
        }
    }

    private void LoadTideStation()
    {
        // Subscribes to MessagingCenter "TideStations" messages from PopupMapModal and reloads
        // tides only when the station name changes.
        MessagingCenter.Subscribe<PopupMapModal, string>(this, "TideStations", async (sender, tideStation) =>
        {
            if (vm.LogEntryVar.TideStation != tideStation)
            {
                vm.LogEntryVar.TideStation = tideStation;
                TideFrame.IsVisible = true;
                LoadTides();
            }
        });
    }

    async void PushTideView_Clicked(object sender, EventArgs e)
    {
        if(vm.Station is not null)
        {
            var TideStation = JsonSerializer.Serialize(vm.Station);

            // The station goes as System.Text.Json text, and the start time as the entry's
            // DateTime ticks (100-nanosecond units).
            await Shell.Current.GoToAsync($"./TideViewModal?NoaaTideStation={TideStation}&startTime={vm.LogEntryVar.DateTicks.Ticks}");
        }
        else
        {
            await DisplayAlert("Tide Station", "No tide station was found. Please select a nearby station to view its tides", "Ok");
        }
        
    }

    private void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
    {
        if (DelayedStart)
        {
            // After the startup delay, a date change reloads tide info (not awaited) and clears
            // the stored weather before fetching it again for the new date.
            vm.LoadTideInfo();
            vm.LogEntryVar.Weather = null;
            LoadWeather();
        }
    }

    private async void AddImage_Clicked(object sender, EventArgs e)
    {
        await vm.TakePhotoAsync();
    }

    async void Image_Tapped(object sender, EventArgs e)
    {
        try
        {
            var tappedE = ((TappedEventArgs)e);

            // The tap's parameter is the image path, and the entry's Name is passed as the
            // viewer's title.
            await Shell.Current.GoToAsync($"./{nameof(ImageViewer)}?image={(string)tappedE.Parameter}&title={vm.LogEntryVar.Name}");
        }
        catch (Exception ex)
        {
        }
    }

    private async void SelectTrackLine_Clicked(object sender, EventArgs e)
    {
    }

    async void SwipeCatchLocation_Invoked(object sender, EventArgs e)
    {
        var selctedItem = ((SwipeItem)sender).CommandParameter as Catch;

        // The request key includes the catch's GUID, such as "GetCatchLocation-" followed by it,
        // so each catch gets its own key.
        var guid = $"GetCatchLocation-{selctedItem.GUID}";

        // The catch's own position is sent only when both coordinates are non-zero; otherwise the
        // map opens with no position.
        if (selctedItem.Lat != 0 && selctedItem.Lng != 0)
        {
            var getLocation = "PopupMapModal";
            var parameters = $"./{getLocation}?messagesString={guid}&position=True&lat={(double)selctedItem.Lat}&lng={(double)selctedItem.Lng}" +
                            $"&tracklinesGUID={vm.LogEntryVar.TrackLineGUID}";
            await Shell.Current.GoToAsync(parameters);
        }
        else
        {
            var getLocation = "PopupMapModal";
            var parameters = $"./{getLocation}?messagesString={guid}" +
                            $"&tracklinesGUID={vm.LogEntryVar.TrackLineGUID}";
            await Shell.Current.GoToAsync(parameters);
        }
    }

    async void SwipeCatchCount_Invoked(object sender, EventArgs e)
    {
        var selctedItem = ((SwipeItem)sender).CommandParameter as Catch;

        // The catch goes to the counter as escaped JSON with its count as the starting value.
        await Shell.Current.GoToAsync($"./CounterPopupPage?catchItem={Uri.EscapeDataString(JsonConvert.SerializeObject(selctedItem))}&initialCount={selctedItem.Count}");
    }

    private void Entry_TextChanged(object sender, TextChangedEventArgs e)
    {
    }
}
