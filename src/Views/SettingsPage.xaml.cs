/*
 * Code-behind for a settings screen that binds a SettingsViewModel built from the injected
 * datastore and edits its Items object. On appearing it waits half a second, sets the grid picker
 * and then raises DelayedStart, which the picker and restart-switch handlers check so that the
 * initial selection is not treated as a user change. Entry and switch handlers flag grid lines for
 * refresh or push grid, sharing and connection values into the view model. On disappearing it
 * applies pending grid edits, saves history and settings, and publishes Items as App.AppSettings.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using BrideZa.Services;
using BrideZa.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;

namespace BrideZa.Views;

public partial class SettingsPage : ContentPage
{
    SettingsViewModel vm;
    ISQLiteDatastore _datastore;
    /// <summary>
    /// Stays false until DelayStart finishes; the only assignment sets it to true, so once raised
    /// it stays true for this page instance.
    /// </summary>
    bool DelayedStart;

    public SettingsPage(ISQLiteDatastore datastore)
    {
        InitializeComponent();
        _datastore = datastore;
        // The binding source and the object the handlers update are one view model, so both act on
        // the same Items.
        BindingContext = vm = new SettingsViewModel(_datastore);
        Title = "Settings";
    }


    protected override void OnAppearing()
    {
        base.OnAppearing();

        DelayStart();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Grid code and width are applied again before saving, so the settings written below
        // include the latest grid entries even if the Completed events did not fire.
        vm.GridCodeChanged(false);
        vm.GridWithChanged();

        vm.SaveGridHistory();


        vm.WriteSettings();

        // Published only after WriteSettings, so the app-wide settings match what was just saved.
        App.AppSettings = vm.Items;
    }


    private async void DelayStart()
    {
        // DelayedStart is raised only after the picker assignment, so the selection change that
        // assignment causes is still ignored by GridPicker_SelectedIndexChanged.
        await Task.Delay(500);
        GridPicker.SelectedItem = vm.Items.GridEnabled;
        DelayedStart = true;
    }

    private void HelpButton_Clicked(object sender, EventArgs e)
    {

        // The CommandParameter text chooses the help alert; a value matching no branch shows
        // nothing.
        string senderID = ((Button)sender).CommandParameter.ToString();

        if (senderID == "HeadingLineButton")
        {
            DisplayAlert("Heading Line", App.ConstantsVar.HeadingLineButtonHelp, "Ok");
        }
        else if (senderID == "Navigation")
        {
            DisplayAlert("Navigation", App.ConstantsVar.NavigationHelp, "Ok");
        }
        else if (senderID == "Boundary")
        {
            DisplayAlert("Boundary Lines", App.ConstantsVar.BoundaryHelp, "Ok");
        }
        else if (senderID == "BoundaryAlarm")
        {
            DisplayAlert("Boundary Alarm", App.ConstantsVar.BoundaryAlarmHelp, "Ok");
        }
        else if (senderID == "TrackLines")
        {
            DisplayAlert("Track Lines", App.ConstantsVar.TrackLinesHelp, "Ok");
        }
        else if (senderID == "Beta")
        {
            DisplayAlert("Beta Features", App.ConstantsVar.BetaHelp, "Ok");
        }
        else if (senderID == "GridLayout")
        {
            DisplayAlert("Grid Options", App.ConstantsVar.GridHelp, "Ok");
        }
        else if (senderID == "ClearTides")
        {
            DisplayAlert("Clear Tides", "This is used to delete local tides in case of duplicates or other data issues.", "Ok");
        }
    }

    // Sends the user to a small form that accepts out feedback
    private async void SendFeedback(object sender, EventArgs e)
    {

        await Shell.Current.GoToAsync("./FeedbackPage");
    }

    // Sends the user to the about page
    private async void AboutButton(object sender, EventArgs e)
    {

        await Shell.Current.GoToAsync("./AboutPage");
    }

    private void GridPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (DelayedStart)
        {
            Picker picker = (Picker)sender;
            // Guarded by DelayedStart so selection changes before the delayed start are not
            // written to GridEnabled.
            vm.Items.GridEnabled = (string)picker.SelectedItem;
        }
    }

    private void GridZoomEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only raises the app-wide refresh flag; the new text is not read here.
        App.RefreshGridLines = true;

    }

    private void GridWidthEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Width is applied on each keystroke, again when the entry loses focus, and again on
        // disappearing.
        vm.GridWithChanged();
    }

    private void GridCodeEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        App.RefreshGridLines = true;
    }

    private void EnableRefreshGridLines_Toggled(object sender, ToggledEventArgs e)
    {
        App.RefreshGridLines = true;
    }

    private void GridWidth_Completed(object sender, FocusEventArgs e)
    {
        vm.GridWithChanged();
    }

    private void GrideCode_Completed(object sender, FocusEventArgs e)
    {
        vm.GridCodeChanged(false);
    }

    private void RestorePurchases_Button_Clicked(object sender, EventArgs e)
    {

        App.billingCheck.RestorePurchases();
    }

    private void PurchaseSubscription_Button_Clicked(object sender, EventArgs e)
    {
        App.billingCheck.PurchaseSubscription();
    }

    async private void WelcomePage_Clicked(object sender, EventArgs e)
    {
        PopupService.ShowWelcomePopup();
    }

    async private void CopyTokenButton_Clicked(object sender, EventArgs e)
    {
        // The token is copied first; the confirmation alert that follows is not awaited.
        await Clipboard.SetTextAsync(vm.Items.SubValidationToken);
        DisplayAlert("Token", "Token copied to clipboard", "Cool");
    }

    private async void ClearLocalTides(object sender, EventArgs e)
    {

        bool answer = await DisplayAlert("Delete Tide Predictions?", "Are you sure you want to delete all the local tides?\n\nYou will need to have internet access to download and view future tides.", "Ok", "Cancel");

        if (answer)
        {
            // Nothing is deleted when the user picks Cancel, which makes DisplayAlert return
            // false.
            _datastore.DeleteAllTides();
        }


    }

    private void SharingFrequency_TextChanged(object sender, TextChangedEventArgs e)
    {
        try
        {

            // Double.Parse uses the current culture; empty or non-numeric text throws, the catch
            // below ignores it, and the saved frequency stays as it was, so "abc" changes nothing.
            double sharingTime = Double.Parse(e.NewTextValue);

            // The minimum sharing interval is 3 seconds. A lower value is not saved; once it has a
            // decimal part it resets the entry to the last accepted frequency, so 2.5 reverts and 3 is saved.
            if (sharingTime < 3)
            {
                // Text below 3 without the separator, such as 2 or 0, stays in the entry unsaved
                // and shows no alert.
                if (e.NewTextValue.Contains(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator))
                {
                    Entry input = (Entry)sender;
                    // Setting Text raises TextChanged again with the last accepted value, which
                    // passes through this handler once more.
                    input.Text = vm.Items.SharingFrequency.ToString();

                    App.Current.MainPage.DisplayAlert("Sharing time", "For performance reasons please do not set below three seconds.", "Ok");
                }
            }
            else
            {
                vm.Items.SharingFrequency = Double.Parse(e.NewTextValue);
                // Each accepted value is written straight to the datastore, not only when the page
                // disappears.
                vm.SqlDataStore.UpdateSetting(vm.Items);
            }
        }
        catch (Exception)
        {
        }
    }


    /// <summary>
    /// Displays information to the user that the app needs to be restarted for the change to be applied
    /// </summary>
    private void RestartRequired_Switch_OnToggled(object sender, ToggledEventArgs e)
    {
        //  Because we don't want this to trigger at all on first load we use "DelayedStart" to avoid this.
        if (DelayedStart)
        {
            DisplayAlert("Restart required", "In order to change this setting please fully restart BrideZa", "Ok");
        }

    }

    
    private async void PushQRPage(object sender, EventArgs e)
    {
    }

    private async void ConnectToNMEA_OnClicked(object sender, EventArgs e)
    {

        // The connection runs on a thread-pool task and the click handler returns without waiting
        // for it.
        Task.Run(async () =>
        {
            try
            {
                // An existing connection is stopped and given 500 ms before reconnecting with the
                // host and port currently in Items.
                if (vm.IsNMEAConnected == true)
                {
                    App.ILocalNetworkServices.StopNMEAClient();
                    await Task.Delay(500);
                }
                
                App.ILocalNetworkServices.ConnectToNMEAServer(vm.Items.NMEAServerHost, vm.Items.NMEAServerPort, false);
            }
            catch (Exception)
            {

                // The alert is a UI call, so it is sent back to the main thread from the
                // background task.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert("Connection Error", "Failed to connect to NMEA server. Please check your settings.", "Ok");
                });
            }


        });

    }

}
