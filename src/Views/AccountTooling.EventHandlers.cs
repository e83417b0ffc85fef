/*
 * Handles the account page's button, picker, search and switch events through the shared view
 * model `vm`, the local `_datastore` and app-wide services on `App`. Group actions change the view
 * model's lists, call the account web service and then reload. Sign-out clears stored and
 * in-memory credentials, stops location sharing and empties the local groups. Waypoint and route
 * sharing set `vm.ActiveGroup`, load candidates and show a popup whose result is handled back on
 * the main thread to share or unshare, then reload. Announcements and fishing documents open from
 * the local app data folder when present; otherwise a download is requested for a later attempt.
 * The filter picker, count picker and search bar share the `pickedItem` and `count` fields that
 * loadAnnouncement reads.
 */
using BrideZa.Models;
using BrideZa.Services;
using BrideZa.ViewModels;
using BrideZa.Views.Popups;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace BrideZa.Views
{
    public partial class AccountTooling : ContentPage
    {
        /// <summary>
        /// Expects the button's CommandParameter to hold a Group; any other type makes the cast
        /// throw inside this async void handler.
        /// </summary>
        private async void JoinGroup_Button_Clicked(object sender, EventArgs e)
        {
            Group gro = (Group)((Button)sender).CommandParameter;

            // The group leaves the pending list before the request is sent. The groups are then
            // reloaded from the view model once the server has accepted.
            vm.PendingGroupList.Remove(gro);


            await App.AccountWebService.AcceptGroupMembership(gro.GUID, "AcceptGroup");

            // Runs only after the accept request has been awaited, so the reload comes after the
            // server call rather than alongside it.
            vm.LoadGroups();            
            
        }

        private async void LogOut_Button_Clicked(object sender, EventArgs e)
        {
            // The alert returns true only for "Yes"; choosing Cancel leaves every setting, list
            // and connection as it was.
            var choice = await DisplayAlert("Log Out?", "Are you sure you want to log out?", "Yes", "Cancel");


            if (choice)
            {
                // Each credential is removed from secure storage and also nulled on
                // App.AppSettings, so neither the persisted copy nor the copy held in memory
                // survives sign-out.
                SecureStorage.Remove("user_token");
                SecureStorage.Remove("user_refresh_token");
                SecureStorage.Remove("user_token_issuedtime");
                SecureStorage.Remove("user_token_expiration");
                SecureStorage.Remove("user_sub");
                SecureStorage.Remove("user_UserID");
                App.AppSettings.user_refresh_token = null;
                App.AppSettings.user_token = null;
                App.AppSettings.user_token_issuedtime = null;
                App.AppSettings.user_token_expiration = null;
                App.AppSettings.IdToken = null;
                App.AppSettings.user_UserID = null;
                App.AppSettings.user_sub = null;
                App.AppSettings.username_secure = null;
                // Shows the sign-in button again and clears the view model's SignedIn flag so
                // bound controls switch to their signed-out state; the display fields below become
                // empty strings rather than null.
                SignInButton.IsVisible = true;
                vm.SignedIn = false;
                App.AppSettings.UserSub = "";
                App.AppSettings.Username = "";
                App.AppSettings.VesselName = "";

                
                // Stop all location sharing when logging out

                App.LocationSharing.cts?.Cancel();
                // Both sharing token sources are cancelled before the socket close, so work
                // observing either token is told to stop; the close is the service's own, which
                // does not reconnect (a reconnect without a token asks to sign in again).
                App.LocationSharing.LocationSharingCTS?.Cancel();
                // Exceptions from closing the socket are caught and discarded, so a connection
                // that fails to close does not stop the remaining sign-out steps.
                try
                {
                    await App.LocationSharing.DisconnectWebSocket();
                }
                catch(System.Exception x)
                {

                }


                // Local groups are deleted and both view model lists emptied, so the next
                // signed-in account does not see the previous account's groups or pending
                // invitations.
                _datastore.DeleteAllGroups();

                vm.PendingGroupsVisibile = false;
                vm.GroupList.Clear();
                vm.PendingGroupList.Clear();                
                // Persists the cleared settings and awaits the save, so the confirmation alert
                // appears only after the write has finished.
                await _datastore.UpdateSetting(App.AppSettings);
                await DisplayAlert("Logged out", "You have signed out of your account.", "Ok");
            }
         }


        /// <summary>
        /// A cancelled prompt returns null and, like empty or whitespace input, changes nothing.
        /// The server is updated first; the view model, settings and datastore take the new name
        /// only when UpdateVessel returns true, so a failed request leaves the old name in place.
        /// </summary>
        private async void EditVessel_Button_Clicked(object sender, EventArgs e)
        {
            // Popup to enter new vessel name
           string vessel = await DisplayPromptAsync("Edit Vessel", "Enter new vessel name", "Ok", "Cancel", initialValue: "");
            // If valid update
            if (!string.IsNullOrWhiteSpace(vessel))
            {
                bool success = await App.AccountWebService.UpdateVessel(vessel);
                if (success) {

                    vm.VesselName = vessel;
                    App.AppSettings.VesselName = vessel;
                    _datastore.UpdateSetting(App.AppSettings);
                } else
                {
                    await DisplayAlert("Error", "Failed to update vessel name. Please check your connection and try again later.", "Ok");
                }

            }

        }

        /// <summary>
        /// Unlike the vessel edit, this makes no server call: the name goes to the view model and
        /// settings and is written to secure storage under "user_UserID", the same key that
        /// sign-out removes.
        /// </summary>
        private async void EditUserName_Button_Clicked(object sender, EventArgs e)
        {
            // Popup to enter new username
            string name = await DisplayPromptAsync("Edit Name", "Enter new name", "Ok", "Cancel", initialValue: "");
            // If valid update
            if(!string.IsNullOrWhiteSpace(name))
            {
                vm.UserName = name;
                App.AppSettings.Username = name;              
                await SecureStorage.SetAsync("user_UserID", name);
                _datastore.UpdateSetting(App.AppSettings);

            }
        }

        private async void AboutButton(object sender, EventArgs e)
        {

            // The relative route "./AboutPage" pushes the page onto the current Shell navigation
            // stack.
            await Shell.Current.GoToAsync("./AboutPage");

           
        }

        /// <summary>
        /// The group is stored in vm.ActiveGroup before anything else because the popup callback,
        /// the start and stop helpers, and the reloads all read it from there rather than from this
        /// handler's arguments.
        /// </summary>
        private async void ShareWaypoint_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Get the group from the button's command parameter
                vm.ActiveGroup = (Group)((Button)sender).CommandParameter;
                
                // Make sure the group has a SharedFeaturesGUIDs list
                if (vm.ActiveGroup.SharedFeaturesGUIDs == null)
                {
                    // A null list is replaced with an empty one and saved before loading, so
                    // LoadSharingWaypoints and the popup receive a group with a list they can
                    // read.
                    vm.ActiveGroup.SharedFeaturesGUIDs = new List<string>();
                    await _datastore.UpdateGroup(vm.ActiveGroup);
                }
                
                // Load available waypoints to share with this specific group
                await vm.LoadSharingWaypoints(vm.ActiveGroup);
                await Task.Delay(300); // Small delay to ensure data is loaded
                
                // If no waypoints are available, show a message and return
                if (vm.WaypointList.Count == 0)
                {
                    await DisplayAlert("No Waypoints", "You don't have any waypoints to share.", "OK");
                    return;
                }
                
                // Create and show the popup
                try {
                    var popup = new WaypointSharingPopup(vm.ActiveGroup, vm.WaypointList);
                    // ShowPopup returns without waiting for the popup to close. The result is
                    // awaited on a thread-pool task, so this handler finishes and its outer catch
                    // blocks no longer cover what happens after the popup closes.
                    this.ShowPopup(popup);
                    
                    // Handle result in background task instead of within event handler
                    Task.Run(async () =>
                    {
                        try 
                        {
                            // Completes when the popup closes. The result carries the chosen
                            // waypoint and whether it should be shared; a null waypoint means
                            // nothing was chosen, and nothing further happens.
                            var result = await popup.GetResultAsync();
                            if (result.waypoint != null)
                            {
                                // Use MainThread to switch back to UI thread for processing
                                MainThread.BeginInvokeOnMainThread(async () =>
                                {
                                    try {
                                        // isShared true starts sharing the waypoint with the
                                        // active group; false stops it.
                                        if (result.isShared)
                                        {
                                            await StartSharingWaypointAsync(result.waypoint);
                                        }
                                        else
                                        {
                                            await StopSharingWaypointAsync(result.waypoint);
                                        }
                                        
                                        // The helper has already reloaded the list; this waits 300
                                        // ms and reloads it again for the same active group.
                                        await Task.Delay(300);
                                        await vm.LoadSharingWaypoints(vm.ActiveGroup);
                                    }
                                    catch (Exception ex) 
                                    {
                                        await DisplayAlert("Error", "An error occurred processing your selection. Please try again.", "OK");
                                    }
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // The error is raised on the thread-pool task, so the alert is sent to
                            // the main thread because it touches the UI.
                            MainThread.BeginInvokeOnMainThread(async () =>
                            {
                                await DisplayAlert("Error", "An error occurred with the waypoint sharing popup. Please try again.", "OK");
                            });
                        }
                    });
                }
                catch (Exception ex) 
                {
                    await DisplayAlert("Error", "An error occurred while showing the waypoint sharing popup. Please try again.", "OK");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "An error occurred while preparing the waypoint sharing. Please try again.", "OK");
            }
        }
        
        /// <summary>
        /// Sets Shared on the waypoint object before passing it with the active group to the view
        /// model. Any exception from the flag change, the share call or the reload is shown as an
        /// alert here instead of reaching the popup callback's catch.
        /// </summary>
        private async Task StartSharingWaypointAsync(Waypoint waypoint)
        {
            try
            {
                // Make sure Shared is set to true in the model before sharing
                waypoint.Shared = true;
                
                // Share waypoint with group
                vm.StartSharingGroup(vm.ActiveGroup, waypoint);
                
                // Refresh the waypoints
                await vm.LoadSharingWaypoints(vm.ActiveGroup);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Failed to share waypoint with group. Please try again later.", "Ok");
            }
        }
        
        /// <summary>
        /// Mirrors StartSharingWaypointAsync: it clears Shared first, then asks the view model to
        /// stop sharing with the active group, then reloads, and turns any exception into an alert.
        /// </summary>
        private async Task StopSharingWaypointAsync(Waypoint waypoint)
        {
            try
            {
                // Make sure Shared is set to false in the model before unsharing
                waypoint.Shared = false;
                
                // Stop sharing waypoint with group
                vm.StopSharingGroup(vm.ActiveGroup, waypoint);
                
                // Refresh the waypoints
                await vm.LoadSharingWaypoints(vm.ActiveGroup);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Failed to stop sharing waypoint with group. Please try again later.", "Ok");
            }
        }
        
        /// <summary>
        /// Follows the same sequence as ShareWaypoint_Clicked, using RouteList, RouteSharingPopup
        /// and the route share and unshare helpers; vm.ActiveGroup again carries the group to the
        /// later callback.
        /// </summary>
        private async void ShareRoute_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Get the group from the button's command parameter
                vm.ActiveGroup = (Group)((Button)sender).CommandParameter;
                
                // Make sure the group has a SharedFeaturesGUIDs list
                if (vm.ActiveGroup.SharedFeaturesGUIDs == null)
                {
                    vm.ActiveGroup.SharedFeaturesGUIDs = new List<string>();
                    await _datastore.UpdateGroup(vm.ActiveGroup);
                }
                
                // Load available routes to share with this specific group
                await vm.LoadSharingRoute(vm.ActiveGroup);
                await Task.Delay(300); // Small delay to ensure data is loaded
                
                // If no routes are available, show a message and return
                if (vm.RouteList.Count == 0)
                {
                    await DisplayAlert("No Routes", "You don't have any routes to share.", "OK");
                    return;
                }
                
                // Create and show the popup
                try
                {
                    // The popup receives the same RouteList instance the count check just read.
                    var popup = new RouteSharingPopup(vm.ActiveGroup, vm.RouteList);
                    this.ShowPopup(popup);
                    
                    // Handle result in background task instead of within event handler
                    Task.Run(async () =>
                    {
                        try
                        {
                            var result = await popup.GetResultAsync();
                            // A null route in the result means the popup closed without a choice,
                            // so no share or unshare call is made.
                            if (result.route != null)
                            {
                                // Use MainThread to switch back to UI thread for processing
                                MainThread.BeginInvokeOnMainThread(async () =>
                                {
                                    try
                                    {
                                        if (result.isShared)
                                        {
                                            await ShareRouteAsync(result.route);
                                        }
                                        else
                                        {
                                            await StopSharingRouteAsync(result.route);
                                        }
                                        
                                        await Task.Delay(300);
                                        await vm.LoadSharingRoute(vm.ActiveGroup);
                                    }
                                    catch (Exception ex)
                                    {
                                        await DisplayAlert("Error", "An error occurred processing your selection. Please try again.", "OK");
                                    }
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            MainThread.BeginInvokeOnMainThread(async () =>
                            {
                                await DisplayAlert("Error", "An error occurred with the sharing popup. Please try again.", "OK");
                            });
                        }
                    });
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Error", "An error occurred while showing the route sharing popup. Please try again.", "OK");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "An error occurred while preparing the route sharing. Please try again.", "OK");
            }
        }
        
        /// <summary>
        /// Sets Shared to true on the route, passes it to vm.ShareRoute with the active group and
        /// reloads; failures become an alert rather than propagating to the popup callback.
        /// </summary>
        private async Task ShareRouteAsync(Route route)
        {
            try
            {
                // Set shared status to true
                route.Shared = true;
                
                // Share route with group
                vm.ShareRoute(vm.ActiveGroup, route);
                
                // Refresh the routes
                await vm.LoadSharingRoute(vm.ActiveGroup);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Failed to share route. Please try again later.", "OK");
            }
        }
        
        /// <summary>
        /// Clears Shared, calls vm.StopRouteShare for the active group and reloads, reporting any
        /// exception as an alert.
        /// </summary>
        private async Task StopSharingRouteAsync(Route route)
        {
            try
            {
                // Set shared status to false
                route.Shared = false;
                
                // Stop sharing route with group
                vm.StopRouteShare(vm.ActiveGroup, route);
                
                // Refresh the routes
                await vm.LoadSharingRoute(vm.ActiveGroup);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Failed to stop sharing route. Please try again later.", "OK");
            }
        }

        #region Announcements
        private async void ViewAnnouncement_Clicked(object sender, EventArgs e)
        {
            // The ChatMessage's S3FileNameKey serves both as the source of the local file name and
            // as the download key when the file is absent.
            ChatMessage details = (ChatMessage)((Button)sender).CommandParameter;

            await DisplayAnnouncementAsync(details.S3FileNameKey, details);

        }


        private async Task DisplayAnnouncementAsync(string key, ChatMessage message = null)
        {


            // The local name is the key's last '/' segment with a prefix. For example,
            // "a/b/notice.pdf" becomes "Announcement_notice.pdf" in LocalApplicationData, while a
            // key with no '/' is used whole.
            string[] TempKeys = key.Split('/');
            string AnnouncementName = TempKeys.Last();
            AnnouncementName = "Announcement_" + AnnouncementName;
            //Gets an array of all of the files locally and checks if the selected
            //file is available locally, if so opens that file
            string[] FilesFound = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            string AnnouncementPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AnnouncementName);
            // The match is an exact string comparison against the full paths that
            // Directory.GetFiles returns for that folder, with no look into subfolders.
            if (FilesFound.Contains(AnnouncementPath))
            {
                try
                {
                    // Android hands the file to another app through Launcher. Other platforms read
                    // it into an in-app popup through the page's shared fileStream field.
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        await Launcher.OpenAsync(new Microsoft.Maui.ApplicationModel.OpenFileRequest()
                        {
                            File = new ReadOnlyFile(AnnouncementPath)
                        });
                    }
                    else
                    {
                        //Display Announcement
                        fileStream = new FileStream(AnnouncementPath, FileMode.Open);
                        var popup = new AnnouncementViewerPopup(fileStream);
                        this.ShowPopup(popup);
                        
                        // Handle document stream disposal
                        Task.Run(async () =>
                        {
                            // Once the popup closes, the stream is disposed and the field cleared
                            // on the main thread, so a later viewer finds the field null.
                            await popup.GetResultAsync();
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                if (fileStream != null)
                                {
                                    fileStream.Dispose();
                                    fileStream = null;
                                }
                            });
                        });
                    }
                }

                catch (Exception ex)
                {
                    // Closes any stream opened before the failure so the file is not left held
                    // open, then reports the error.
                    if (fileStream != null)
                    {
                        fileStream.Close();
                        fileStream = null;
                    }
                    await DisplayAlert("Error", "Unable to load announcement.", "Ok");
                }


            }
            else
            {
                // When called without a message, a missing file produces neither an alert nor a
                // download.
                if (message != null)
                {
                    await DisplayAlert("Missing", "Announcement not found. Attempting to download. Please try again later.", "Ok");
                    string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AnnouncementName);
                    // The download targets the same path the lookup checks, so a later click finds
                    // the file once it has arrived; the alert tells the user to try again.
                    App.GlobalAWSService.DownloadGenericS3File(message.S3FileNameKey, filePath, message.S3Bucket);
                }
            }



        }

        private void AnnouncementSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Events raised before delayedStartFinished is set are ignored, so nothing loads until
            // the page reports its delayed start as finished; so is loadAnnouncement's clearing,
            // done once the bar is hidden.
            if (delayedStartFinished && AnnouncementSearchBar.IsVisible)
            {

                // The typed text becomes pickedItem. A later count change therefore runs
                // loadAnnouncement with a value that is neither "All" nor "Search", which loads
                // that text as a filter and hides and clears the bar.
                pickedItem = e.NewTextValue;
                vm.LoadAnnouncements(e.NewTextValue, count);
            }
        }

        private void FisheryPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (delayedStartFinished)
            {

                // Expects the picker items to be strings; the choice is stored in the field that
                // loadAnnouncement and the count picker read.
                pickedItem = (string)((Picker)sender).SelectedItem;

                //If Search is selected dont save fishery filter selection as it will impact default selection in announcements page
                if (pickedItem != "Search")
                {
                    App.AppSettings.AnnouncementFilter = pickedItem;
                }               
                loadAnnouncement();
            }
        }

        /// <summary>
        /// Picks one of three cases from pickedItem. "All" loads with a null filter; any other
        /// value except "Search" is passed as the filter; "Search" only shows the bar and leaves
        /// loading to the typed text. Each load uses the current count.
        /// </summary>
        private void loadAnnouncement()
        {

            if (pickedItem == "All")
            {

                vm.LoadAnnouncements(null, count);
                AnnouncementSearchBar.IsVisible = false;
                AnnouncementSearchBar.Text = "";
            }
            else if (pickedItem != "Search")
            {
                vm.LoadAnnouncements(pickedItem, count);
                AnnouncementSearchBar.IsVisible = false;
                AnnouncementSearchBar.Text = "";
            }
            else
            {
                AnnouncementSearchBar.IsVisible = true;
            }

        }


        /// <summary>
        /// The local pickedItem shadows the field, so changing the count never changes the filter.
        /// For example, "10" sets count to 10, and "All" sets 100000 as a practical no-limit. Any
        /// other item leaves count unchanged but still reloads. Unlike the other pickers, this
        /// handler does not check delayedStartFinished.
        /// </summary>
        private void TotalAnnouncementCount_SelectedIndexChanged(object sender, EventArgs e)
        {
            string pickedItem = (string)((Picker)sender).SelectedItem;

            if (pickedItem == "5")
            {
                count = 5;
            }
            else if (pickedItem == "10")
            {
                count = 10;
            }
            else if (pickedItem == "20")
            {
                count = 20;
            }
            else if (pickedItem == "All")
            {
                count = 100000;
            }
            loadAnnouncement();
        }
        #endregion

        #region Document Store
        private async void ViewDocumentStorePDF_Clicked(object sender, EventArgs e)
        {
            // The popup lists vm.DocumentStoreList, and its result is awaited directly in this
            // handler.
            var popup = new DocumentStorePopup(vm.DocumentStoreList);
            this.ShowPopup(popup);
            var result = await popup.GetResultAsync();
            var selectedDocument = result;
            // A null result means the popup closed without a selection.
            if (selectedDocument != null)
            {
                // The document viewer runs first; popup.Close is called only after
                // ViewDocumentAsync has finished.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await ViewDocumentAsync(selectedDocument);
                    popup.Close();
                });
            }
        }

        private async Task ViewDocumentAsync(FishingDocument document)
        {


            // The local name is the document's FileName with a prefix. For example, "rules.pdf"
            // becomes "FishingDoc_rules.pdf" in LocalApplicationData; the lookup matches exact
            // full paths as for announcements.
            string AnnouncementName = "FishingDoc_" + document.FileName;
            string[] FilesFound = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            string AnnouncementPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AnnouncementName);
            if (FilesFound.Contains(AnnouncementPath))
            {
                try
                {
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        await Launcher.OpenAsync(new Microsoft.Maui.ApplicationModel.OpenFileRequest()
                        {
                            File = new ReadOnlyFile(AnnouncementPath)
                        });
                    }
                    else
                    {
                        fileStream = new FileStream(AnnouncementPath, FileMode.Open);
                        var popup = new AnnouncementViewerPopup(fileStream);
                        this.ShowPopup(popup);
                        // Unlike the announcement viewer, this waits for the popup to close in
                        // this method before disposing the stream.
                        await popup.GetResultAsync();
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            if (fileStream != null)
                            {
                                fileStream.Dispose();
                                fileStream = null;
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // On failure, any open stream is closed and the file is requested again to the
                    // same path, so a retry can open it once the download completes.
                    if (fileStream != null)
                    {
                        fileStream.Close();
                        fileStream = null;
                    }
                    await DisplayAlert("Error", "Unable to load file.", "Ok");

                    string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AnnouncementName);
                    App.GlobalAWSService.DownloadGenericS3File(document.S3FileKey, filePath, document.S3Bucket);
                }
            }


            else
            {
                // A missing document always triggers a download to the path checked above, because
                // a document, unlike an announcement, always carries its key and bucket.
                await DisplayAlert("Missing", "Document not found. Attempting to download. Please try again later.", "Ok");
                string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AnnouncementName);
                App.GlobalAWSService.DownloadGenericS3File(document.S3FileKey, filePath, document.S3Bucket);
            }





        }
        #endregion

        private async void WhatIsFleet_Clicked(object sender, EventArgs e)
        {
            await DisplayAlert("Fleet", "Joining a fleet allows a fishing vessel to look up available tenders, receive messages, ", "Ok");
        }

        private async void PushQRPage(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("./QRReaderModal");
        }

        /// <summary>
        /// Awaits the tender lookup and discards its result; nothing on this page is updated from
        /// it here.
        /// </summary>
        public async Task LoadProcessorInfo()
        {
            await _accountWebServicesService.GetTenders();
        }

        private async void BackgroundLocationShareToggled(object sender, EventArgs e)
        {
            // Toggle events that arrive before the delayed start has finished and the groups have
            // loaded are ignored, so the switch taking its initial state does not stop GPS
            // reading.
            if (!delayedStartFinished || !vm.GroupsLoaded)
            {
                return;
            }
            var toggle = sender as Switch;
            if (toggle == null) return;

            try
            {


                // Only switching off has an effect here, by stopping the local GPS reader;
                // switching on does nothing in this handler.
                if (!toggle.IsToggled)
                {
                    await vm.LocalGpsDelegate.StopReading();
                }
            }
            catch (Exception ex)
            {
                // After a failed stop, the switch is left off and the failure is reported.
                toggle.IsToggled = false;
                await DisplayAlert("Error", "An error occurred while changing location tracking settings.", "OK");
            }
        }
    }
}
