/*
 * Wraps calls to the account web API behind methods that each ask GetToken for the stored session
 * token. Each then sends one HTTP request to App.ConstantsVar.AccountAPIURL with "token" and
 * "x-api-key" headers and turns the reply into a return value, an alert or an exception. GetToken
 * reads the token and its expiry from SecureStorage and asks App.GlobalAWSService to refresh an
 * expired session. On failure it returns null and may call RedirectToSignIn. Both methods share
 * App.AppSettings.SignInError and SignInErrorNotification and save them through the injected
 * store, which limits how often the sign-in notice appears. Failure handling differs by method:
 * some return null or false, some show an alert, and some let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using BrideZa.Models;
using System.Text.Json.Serialization;
using System.Net.Http.Headers;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System.Net.Http;
using Microsoft.Maui.ApplicationModel;
namespace BrideZa.Services
{
    public class AccountWebServices : IAccountWebServicesInterface
    {
        /// <summary>
        /// Set once by the constructor. Used only to save App.AppSettings after the sign-in state
        /// or the user details change.
        /// </summary>
        public ISQLiteDatastore SqlDataStore;

        public AccountWebServices(ISQLiteDatastore sqlDataStore)
        {
            SqlDataStore = sqlDataStore;
        }

        /// <summary>
        /// Returns the token string, or null when the caller must stop. The expiry is checked, and
        /// a refresh tried if needed, before "user_token" is read. Each successful call also writes
        /// the settings to the datastore.
        /// </summary>
        private async Task<string> GetToken()
        {
            try
            {
                // Get the token expiration
                string expiration = await SecureStorage.GetAsync("user_token_expiration");
                // A missing or empty expiry entry is treated as having no session at all.
                if (string.IsNullOrEmpty(expiration))
                {
                    // No token info, redirect to sign in
                    await RedirectToSignIn("No token available");
                    return null;
                }

                // The expiry is stored as DateTime ticks in text and read as UTC. Non-numeric text
                // such as "abc" fails the parse and lands here.
                if (!long.TryParse(expiration, out long expirationTicks))
                {
                    // Invalid token data, redirect to sign in
                    await RedirectToSignIn("Invalid token data");
                    return null;
                }

                // Need to refresh our token
                if (new DateTime(expirationTicks, DateTimeKind.Utc) < DateTime.UtcNow)
                {
                    // Reached only when the stored expiry is in the past. A non-null result from
                    // RefreshSignIn counts as success, and the code falls through to read
                    // "user_token".
                    try
                    {
                        // Attempt to refresh
                        var refreshed = await App.GlobalAWSService.RefreshSignIn("GetUserToken");
                        if (refreshed == null)
                        {
                            // The redirect runs only when InternetCheck passes. Offline, the
                            // method returns null quietly and SignInError is not set, so the user
                            // is not prompted while the device has no connection.
                            if (App.GlobalAWSService.InternetCheck())
                                await RedirectToSignIn("Token refresh failed");
                            // If refresh failed, sign in again
                            return null;
                            
                        }
                    }
                    catch (Exception ex)
                    {
                        // Same rule as a null refresh: an exception from the refresh prompts
                        // sign-in only when the device reports a connection.
                        if (App.GlobalAWSService.InternetCheck())
                            await RedirectToSignIn("Authentication error");
                        // Authentication issues, redirect to sign in
                        return null;
                    }
                }

                // Token exists and is no longer expired, get current token
                var user_token = await SecureStorage.GetAsync("user_token");

                // Covers the case where the expiry is valid or was refreshed but no token string
                // is stored.
                if (string.IsNullOrEmpty(user_token))
                {
                    // No token, redirect to sign in
                    await RedirectToSignIn("Invalid token");
                    return null;
                }

                // Clearing the flag after success resets the 30-day limit in RedirectToSignIn, so
                // the next failure shows the notice at once.
                App.AppSettings.SignInError = false;
                await SqlDataStore.UpdateSetting(App.AppSettings);

                return user_token;
            }
            catch (Exception ex)
            {
                // Catches failures from SecureStorage and from saving settings. The log entry is
                // raised only if a handler is attached.
                App.ApplicationLogHandler?.Invoke(this, new ApplicationLogEntry() { Message = ex.ToString(), Name = "Could not get local credentials during token refresh" });

                if (App.GlobalAWSService.InternetCheck())
                    await RedirectToSignIn("Authentication error");

                return null;
            }
        }

        /// <summary>
        /// Does not navigate anywhere. It may post a notification, and it always records the error
        /// state. It does nothing while the current Shell location contains "SignIn", so requests
        /// failing on the sign-in page add no further notices.
        /// </summary>
        private async Task RedirectToSignIn(string reason)
        {
            // Only show the sign-in dialog once, not from every single request that got a token error
            if (!Shell.Current.CurrentState.Location.ToString().Contains("SignIn"))
            {
                // True means the notice is shown. It is suppressed only when an earlier error was
                // recorded less than 30 days ago. Example: with an error recorded 5 days ago,
                // AddDays(30) is still in the future, so no notice; at 31 days the notice appears.
                var tempOffline = true;
                if (App.AppSettings.SignInError)
                {
                    // Check if SignIn is still only every 30 days
                    if (App.AppSettings.SignInErrorNotification.AddDays(30) > DateTime.Now)
                    {
                        tempOffline = false;
                    }
                }
                if (tempOffline)
                {
                    // The notification is posted through the main thread because the handler
                    // reacts in the UI.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        App.NotificationHandler?.Invoke(this, new Notification { Message = "Please sign in again to continue", Timeout = 0, NotificationColor = Colors.Red }); 
                    });
                }
                // The flag and timestamp are set on every call, whether or not the notice was
                // shown. Failures that keep coming within 30 days of each other therefore keep
                // moving the window forward.
                App.AppSettings.SignInError = true;
                App.AppSettings.SignInErrorNotification = DateTime.Now;
                await SqlDataStore.UpdateSetting(App.AppSettings);
            }

        }




        /// <summary>
        /// Returns the raw response without checking its status, so the caller must inspect it. The
        /// result is null only when no token was obtained. The body is built by joining the two
        /// arguments into JSON text.
        /// </summary>
        public async Task<HttpResponseMessage?> AddUserToGroup(string groupGUID, string user)
        {
            var token = await GetToken();
            if (token == null)
                return null;

            HttpClient httpClient = new HttpClient();

            var message = new HttpRequestMessage(HttpMethod.Put, App.ConstantsVar.AccountAPIURL + "/groups/managemembers?action=InviteMember");
            message.Headers.Add("token", token);
            message.Headers.Add("x-api-key", "YOUR_API_KEY");
            message.Content = new StringContent("{\n    \"group\" : \"" + groupGUID + "\",\n    \"Member\" : \"" + user + "\"\n}", null, "application/json");
            var response = await httpClient.SendAsync(message);

            return response;
        }




        /// <summary>
        /// Blanks MembersBlob and SharedFeaturesBlob on the object passed in before serializing it.
        /// Those fields go out empty, and the caller's instance keeps the cleared values. The raw
        /// response is returned unchecked.
        /// </summary>
        public async Task<HttpResponseMessage?> SaveGroup(Group group)
        {
            var token = await GetToken();
            if (token == null)
                return null;

            group.MembersBlob = "";
            group.SharedFeaturesBlob = "";
            var body = System.Text.Json.JsonSerializer.Serialize(group);

            HttpClient httpClient = new HttpClient();

            var message = new HttpRequestMessage(HttpMethod.Post, App.ConstantsVar.AccountAPIURL + "/groups/create_group");
            message.Headers.Add("token", token);
            message.Headers.Add("x-api-key", "YOUR_API_KEY");
            message.Content = new StringContent(body, null, "application/json");
            var response = await httpClient.SendAsync(message);

            return response;
        }

        /// <summary>
        /// A non-success status throws HttpRequestException to the caller, and so do network
        /// errors, since nothing is caught here. A null return means either no token or a JSON
        /// "null" body.
        /// </summary>
        public async Task<Group?> GetGroup(string groupGUID)
        {
            var token = await GetToken();
            if (token == null)
                return null;

            HttpClient httpClient = new HttpClient();

            var message = new HttpRequestMessage(HttpMethod.Get, App.ConstantsVar.AccountAPIURL + "/groups/get_group?group=" + groupGUID);
            message.Headers.Add("token", token);
            message.Headers.Add("x-api-key", "YOUR_API_KEY");
            var response = await httpClient.SendAsync(message);
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<Group>(content);
        }


        /// <summary>
        /// Copies the vessel and processor fields from the fetched user into the settings. The
        /// settings are saved even when GetUser returned null, in which case they are unchanged.
        /// The declared return type does not exclude null, but null can be returned.
        /// </summary>
        public async Task<GetUserRootClass> SaveUserInfo()
        {
            var userDetails = await GetUser();
            if (userDetails != null)
            {
                App.AppSettings.VesselName = userDetails.User.Vessel;
                App.AppSettings.ProcessorEnabled = userDetails.User.ProcessorEnabled; 
                App.AppSettings.ProcessorGuid = userDetails.User.ProcessorGuid;
            }
            await SqlDataStore.UpdateSetting(App.AppSettings);
            return userDetails;
        }

        /// <summary>
        /// Returns true only for a 2xx reply. Any exception, including one raised while sending or
        /// from the status check, becomes false with no alert. The body is JSON text sent with a
        /// "text/plain" content type.
        /// </summary>
        public async Task<bool> UpdateVessel(string vessel)
        {
            try
            {
                var token = await GetToken();
                if (token == null)
                    return false;

                HttpClient httpClient = new HttpClient();

                var message = new HttpRequestMessage(HttpMethod.Put, App.ConstantsVar.AccountAPIURL + "/groups/managemembers?action=SaveMyUser");
                message.Headers.Add("token", token);
                message.Headers.Add("x-api-key", "YOUR_API_KEY");
                message.Content = new StringContent("{\n    \"vessel\":\"" + vessel + "\"\n}", null, "text/plain");
                var response = await httpClient.SendAsync(message);
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Any failure after the call starts, whether network, status or JSON, is swallowed and
        /// returns null. Callers therefore cannot tell a missing token from a failed request.
        /// </summary>
        public async Task<GetUserRootClass?> GetUser()
        {
            try
            {
                var token = await GetToken();
                if (token == null)
                    return null;

                HttpClient httpClient = new HttpClient();

                var message = new HttpRequestMessage(HttpMethod.Get, App.ConstantsVar.AccountAPIURL + "/groups/managemembers?action=GetMyUser");
                message.Headers.Add("token", token);
                message.Headers.Add("x-api-key", "YOUR_API_KEY");
                var response = await httpClient.SendAsync(message);

                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<GetUserRootClass>(content);
            }
            catch (Exception ex)
            {
                return null;
            }
        }


        /// <summary>
        /// The action parameter lets the same request, a group GUID in a PUT to managemembers,
        /// serve other actions besides accepting. The reply body is written to the console before
        /// the status check, so error bodies are printed too.
        /// </summary>
        public async Task AcceptGroupMembership(string groupGUID, string action = "AcceptGroup")
        {
            try
            { 
                var token = await GetToken();
                if (token == null)
                    return;

                HttpClient httpClient = new HttpClient();

                var message = new HttpRequestMessage(HttpMethod.Put, $"{App.ConstantsVar.AccountAPIURL}/groups/managemembers?action={action}");
                message.Headers.Add("token", token);
                message.Headers.Add("x-api-key", "YOUR_API_KEY");
                message.Content = new StringContent("{\n    \"group\":\"" + groupGUID + "\"\n}", null, "text/plain");
                var response = await httpClient.SendAsync(message);
                Console.WriteLine(await response.Content.ReadAsStringAsync());
                response.EnsureSuccessStatusCode();

            }          
            catch (Exception)
            {
                // The alert appears for any failure after a token was obtained. A null token
                // returns earlier without any alert.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage.DisplayAlert("Error", "Error in accepting group. Please check your internet connection and try again later or contact:\nsupport@chartservice.example", "Ok");
                });
            }
        }

        /// <summary>
        /// Sends the fleet GUID and a flag to whichever managemembers action is passed in.
        /// bool.ToString gives "True" or "False", so true is sent as the quoted string "True", not
        /// a JSON boolean.
        /// </summary>
        public async Task UpdateFleetInfo(string fleetGUID, string action, bool enableFleet)
        {
            try
            {
                var token = await GetToken();
                if (token == null)
                    return;
                HttpClient httpClient = new HttpClient();

                var message = new HttpRequestMessage(HttpMethod.Put, $"{App.ConstantsVar.AccountAPIURL}/groups/managemembers?action={action}");
                message.Headers.Add("token", token);
                message.Headers.Add("x-api-key", "YOUR_API_KEY");
                // The doubled braces in the interpolated string produce literal braces in the JSON
                // text.
                message.Content = new StringContent($"{{\n    \"fleetGUID\":\"{fleetGUID}\",\n    \"fleetEnabled\":\"{enableFleet}\"}}", null, "text/plain");
                var response = await httpClient.SendAsync(message);
                Console.WriteLine(await response.Content.ReadAsStringAsync());
                response.EnsureSuccessStatusCode();
            }
            catch (Exception)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage.DisplayAlert("Error", "Error in updating fleet. Please check your internet connection and try again later.", "Ok");
                });
            }
        }

        /// <summary>
        /// Unlike AcceptGroupMembership, the status is checked before the body is printed, so error
        /// replies are not written to the console.
        /// </summary>
        public async Task RejectGroupMembership(string groupGUID)
        {
            try
            {
                var token = await GetToken();
                if (token == null)
                    return;
                var action = "RejectGroup";
                HttpClient httpClient = new HttpClient();

                var message = new HttpRequestMessage(HttpMethod.Put, $"{App.ConstantsVar.AccountAPIURL}/groups/managemembers?action={action}");
                message.Headers.Add("token", token);
                message.Headers.Add("x-api-key", "YOUR_API_KEY");
                message.Content = new StringContent("{\n    \"group\":\"" + groupGUID + "\"\n}", null, "text/plain");
                var response = await httpClient.SendAsync(message);
                response.EnsureSuccessStatusCode();
                Console.WriteLine(await response.Content.ReadAsStringAsync());
            }
            catch (Exception)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage.DisplayAlert("Error", "Error in rejecting group. Please check your internet connection and try again later or contact:\nsupport@chartservice.example", "Ok");
                });
            }
        }

        /// <summary>
        /// Same request shape as AcceptGroupMembership with the action fixed to "LeaveGroup". The
        /// body is printed before the status check.
        /// </summary>
        public async Task LeaveGroup(string groupGUID)
        {
            try
            {
                var token = await GetToken();
                if (token == null)
                    return;

                var action = "LeaveGroup";
                HttpClient httpClient = new HttpClient();

                var message = new HttpRequestMessage(HttpMethod.Put, $"{App.ConstantsVar.AccountAPIURL}/groups/managemembers?action={action}");
                message.Headers.Add("token", token);
                message.Headers.Add("x-api-key", "YOUR_API_KEY");
                message.Content = new StringContent("{\n    \"group\":\"" + groupGUID + "\"\n}", null, "text/plain");
                var response = await httpClient.SendAsync(message);
                Console.WriteLine(await response.Content.ReadAsStringAsync());
                response.EnsureSuccessStatusCode();
            }
            catch (Exception)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage.DisplayAlert("Error", "Error in leaving group. Please check your internet connection and try again later or contact:\nsupport@chartservice.example", "Ok");
                });
            }
        }
        /// <summary>
        /// Serializes the list as {"groups":[...]}, so an empty list sends {"groups":[]}. Returns
        /// false without an alert when no token is available, and false with an alert when the
        /// request fails.
        /// </summary>
        public async Task<bool> ConfigureGroupShares(List<string> groupList)
        {
            try
            {
                var token = await GetToken();
                if (token == null)
                    return false;

                // Using JsonSerializer here escapes each group string, unlike the hand-built
                // bodies elsewhere in this class.
                string groupListJson = JsonSerializer.Serialize(new Dictionary<string, List<string>>() { { "groups", groupList } });
                var action = "ConfigureGroupSharing";
                HttpClient httpClient = new HttpClient();
                var message = new HttpRequestMessage(HttpMethod.Put, $"{App.ConstantsVar.AccountAPIURL}/groups/managemembers?action={action}");
                message.Headers.Add("token", token);
                message.Headers.Add("x-api-key", "YOUR_API_KEY");
                message.Content = new StringContent(groupListJson, null, "text/plain");
                var response = await httpClient.SendAsync(message);
                response.EnsureSuccessStatusCode();

                return true;
            }
            catch (Exception)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage.DisplayAlert("Error", "Error in changing location sharing. Please check your internet connection and try again later or contact:\nsupport@chartservice.example", "Ok");
                });
                return false;
            }
           
        }

        /// <summary>
        /// This overload is async void, so callers cannot await it or see when it finishes. Every
        /// failure, including a missing token, ends silently. The body is built with JsonSerializer
        /// from group.GUID.
        /// </summary>
        public async void LeaveGroup(Group group)
        {
            try
            {
                var token = await GetToken();
                if (token == null)
                    return;

                string idJson = JsonSerializer.Serialize(new Dictionary<string, string>() { { "group", group.GUID } });
                var action = "LeaveGroup";
                HttpClient httpClient = new HttpClient();

                var message = new HttpRequestMessage(HttpMethod.Put, $"{App.ConstantsVar.AccountAPIURL}/groups/managemembers?action={action}");
                message.Headers.Add("token", token);
                message.Headers.Add("x-api-key", "YOUR_API_KEY");
                message.Content = new StringContent(idJson, null, "text/plain");
                var response = await httpClient.SendAsync(message);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
            }
        }     
        /// <summary>
        /// Records a scan position for the freight item with a GET request. The coordinates and
        /// username travel in the query string. Lat and lon are formatted with the current culture,
        /// so the decimal separator follows device settings. A failed status throws to the caller.
        /// </summary>
        public async Task<Freight> UpdateFreightLocation(string freightID, double lat, double lon)
        {
            var token = await GetToken();
            if (token == null)
                return null;

            HttpClient httpClient = new HttpClient();

            var message = new HttpRequestMessage(HttpMethod.Get, $"{App.ConstantsVar.AccountAPIURL}/freight/scannedItem?id={freightID}&lat={lat}&lng={lon}&user={App.AppSettings.Username}");
            message.Headers.Add("token", token);
            message.Headers.Add("x-api-key", "YOUR_API_KEY");
            var response = await httpClient.SendAsync(message);
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<Freight>(content);
        }
        /// <summary>
        /// Calls the same endpoint as UpdateFreightLocation without coordinates or user, so it only
        /// reads the item. HTTP errors throw to the caller, and null means there was no token.
        /// </summary>
        public async Task<Freight> GetFreightID(string freightID)
        {
            var token = await GetToken();
            if (token == null)
                return null;

            HttpClient httpClient = new HttpClient();

            var message = new HttpRequestMessage(HttpMethod.Get, $"{App.ConstantsVar.AccountAPIURL}/freight/scannedItem?id={freightID}");
            message.Headers.Add("token", token);
            message.Headers.Add("x-api-key", "YOUR_API_KEY");
            var response = await httpClient.SendAsync(message);
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<Freight>(content);
        }
        /// <summary>
        /// Fetches tenders from the fleetservice endpoint rather than the groups endpoint. Every
        /// failure is swallowed and returns null.
        /// </summary>
        public async Task<ProcessorRoot?> GetTenders()
        {
            try
            {
                var token = await GetToken();
                if (token == null)
                    return null;

                HttpClient httpClient = new HttpClient();

                var message = new HttpRequestMessage(HttpMethod.Get, App.ConstantsVar.AccountAPIURL + "/fleetservice?action=getTenders");
                message.Headers.Add("token", token);
                message.Headers.Add("x-api-key", "YOUR_API_KEY");
                var response = await httpClient.SendAsync(message);

                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<ProcessorRoot>(content);
            }
            catch (Exception ex)
            {
                return null;
            }
        }


        /// <summary>
        /// Sends the user's GUID to the DeleteMyUser action. Returns true only for a 2xx reply and
        /// false for a missing token or any exception. No alert is shown.
        /// </summary>
        public async Task<bool> DeleteAccount(MyUser user)
        {
            try
            {
                var token = await GetToken();
                if (token == null)
                    return false;

                HttpClient httpClient = new HttpClient();

                var message = new HttpRequestMessage(HttpMethod.Put, App.ConstantsVar.AccountAPIURL + "/groups/managemembers?action=DeleteMyUser");
                message.Headers.Add("token", token);
                message.Headers.Add("x-api-key", "YOUR_API_KEY");
                message.Content = new StringContent("{\n    \"user\":\"" + user.GUID + "\"\n}", null, "text/plain");
                var response = await httpClient.SendAsync(message);
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }



}
