/*
 * Collects the user's feedback text together with device and app details and posts it as JSON to
 * the feedback address. The constructor starts loading stored settings without waiting.
 * UploadFeedback reads the purchase token and the connection timeout from those settings, so it
 * depends on that load having finished.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using BrideZa.Models;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace BrideZa.ViewModels
{
    public class FeedbackViewModel : BaseViewModel
    {
        /// <summary>
        /// Null until GetSettings completes.
        /// </summary>
        Settings settings;
        private string feedback = "";

        public string Feedback
        {
            get { return feedback; }
            set
            {
                feedback = value;
                OnPropertyChanged("Feedback");
            }
        }

        public FeedbackViewModel()
        {
            Title = "Feedback";
            GetSettings();
        }

        /// <summary>
        /// Declared async void and started from the constructor; it finishes later on its own.
        /// </summary>
        private async void GetSettings()
        {
            settings = await SqlDataStore.GetSetting(1);
        }

        public interface IAppVersionAndBuild
        {
            string GetVersionNumber();
            string GetBuildNumber();
        }

        /// <summary>
        /// Returns true once the POST completes, whatever status code comes back. Returns false
        /// when the settings timeout wins the race or anything throws, including a null settings
        /// object.
        /// </summary>
        public async Task<bool> UploadFeedback()
        {
            try
            {
                // Collect metadata about device and app for debugging
                var content = new Dictionary<string, string> { { "body", feedback} };

                // Collect device info
                content.Add("DeviceIdiom", Device.Idiom.ToString());  // How the user is viewing application
                content.Add("RuntimePlatform", Device.RuntimePlatform.ToString());  // Is the OS android, iphone, windows?

                content.Add("DeviceType", DeviceInfo.DeviceType.ToString()); // virtual, physical or unknown
                content.Add("Manufacturer", DeviceInfo.Manufacturer.ToString()); // Samsung, etc.
                content.Add("Model", DeviceInfo.Model.ToString());

                content.Add("DeviceName", DeviceInfo.Name.ToString());
                content.Add("Platform", DeviceInfo.Platform.ToString());
                content.Add("Version", DeviceInfo.Version.ToString());
                content.Add("VersionString", DeviceInfo.VersionString.ToString());

                // Collect app data
                content.Add("AppVersionString", AppInfo.Version.ToString()); // app version string "x.x.x"
                content.Add("AppVersion", AppInfo.Version.ToString()); // app version
                content.Add("AppBuildString", AppInfo.BuildString.ToString()); // build string as "x.x.x.x"
                content.Add("AppPackageName", AppInfo.PackageName.ToString()); // app package name
                content.Add("AppRequestedTheme", AppInfo.RequestedTheme.ToString()); // app theme whether light, dark
                content.Add("AppName", AppInfo.Name.ToString()); // app name

                // Add Purchase Data Token
                content.Add("PurchaseToken", settings.SubValidationToken);

                // Creates a new client for each call. Its own timeout of GeneralTimeout seconds
                // applies alongside the ConnectionTimeout race below, so the shorter of the two
                // ends the wait.
                HttpClient client = new();
                client.Timeout = new TimeSpan(0, 0, App.ConstantsVar.GeneralTimeout);
                HttpContent contentPost = new StringContent(JsonConvert.SerializeObject(content));
                contentPost.Headers.ContentType = new MediaTypeHeaderValue("application/Json");
                Task<HttpResponseMessage> reply = client.PostAsync(App.ConstantsVar.FeedbackURL, contentPost);
                // For example, with ConnectionTimeout 10 and a reply after 12 seconds, the delay
                // finishes first and the method returns false while the request carries on.
                if (await Task.WhenAny(reply, Task.Delay(TimeSpan.FromSeconds(settings.ConnectionTimeout))) == reply)
                {
                    await reply;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

        }

    }
}
