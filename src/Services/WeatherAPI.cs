/*
 * Fetches weather for a point from the Visual Crossing timeline service, for one day, today or a
 * span of days, and fetches a marine forecast by POST to a configured NOAA endpoint; it also
 * back-fills weather into stored log entries. Each fetch returns null at once when the internet
 * check fails. Otherwise it sends one request with its own HttpClient and timeout, keeps the body
 * only on a success status, and swallows network and parse errors. UpdateLogWeather reads log
 * entries from the datastore and, one at a time, fetches and saves weather for those that have a
 * position but no weather yet.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using BrideZa.Models;
using Newtonsoft.Json;
using Application = Microsoft.Maui.Controls.Application;
using Colors = Microsoft.Maui.Graphics.Colors;
using Mapsui;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls;

namespace BrideZa.Services;

public class WeatherAPI : WeatherInterface
{
    /// <summary>
    /// The datastore that UpdateLogWeather reads log entries from and writes them back to.
    /// </summary>
    public ISQLiteDatastore SqlDataStore { get; }
    public WeatherAPI(ISQLiteDatastore sqlDataStore)
    {
        SqlDataStore = sqlDataStore;
    }

    public async Task<WeatherEntry> GetHistoricalWeather(double lat, double lng, DateTime time)
    {
        if (!App.GlobalAWSService.InternetCheck())
        {
            return null;
        }

        // Only the date part of time is used. Giving the same date as start and end asks for a
        // single day, with hourly rows because of include=hours.
        string datestr = time.ToString("yyyy-MM-dd");
        string apiKey = App.ConstantsVar.WeatherAPI;
        // %2C%20 is the URL-encoded ", " between latitude and longitude; for example, lat 58.72
        // and lng -157.06 give .../timeline/58.72%2C%20-157.06/<date>/<date>?...
        string url = $"{App.ConstantsVar.VisualCrossingURL}/VisualCrossingWebServices/rest/services/timeline/{lat}%2C%20{lng}/{datestr}/{datestr}?unitGroup=us&include=hours&key={apiKey}&contentType=json";

        var weatherList = new WeatherEntry();
        string jsonData = string.Empty;

        // A new client is created per call and disposed when the block ends; the timeout, in
        // seconds, comes from the shared constants.
        using (var webClient = new System.Net.Http.HttpClient())
        {

            try
            {
                webClient.Timeout = new TimeSpan(0, 0, App.ConstantsVar.WeatherTimeoutSeconds);

                HttpResponseMessage response = await webClient.GetAsync(url);

                // On a non-success status jsonData stays empty, and a timeout or network error
                // caught below leaves the same result.
                if (response.IsSuccessStatusCode)
                {
                    //success api return code
                    jsonData = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
            };
        }

        try
        {
            // If deserialization throws, the empty WeatherEntry created above is returned instead.
            weatherList = JsonConvert.DeserializeObject<WeatherEntry>(jsonData);
        }
        catch (Exception e)
        {

        }

        return weatherList;
    }

    public async Task<WeatherEntry> GetCurrentWeather(double lat, double lng)
    {
        if (!App.GlobalAWSService.InternetCheck())
        {
            return null;
        }

        // Uses today's local date, so the result covers the whole current day rather than only the
        // present hour.
        string datestr = DateTime.Now.ToString("yyyy-MM-dd");
        string apiKey = App.ConstantsVar.WeatherAPI;
        string url = $"{App.ConstantsVar.VisualCrossingURL}/VisualCrossingWebServices/rest/services/timeline/{lat}%2C%20{lng}/{datestr}/{datestr}?unitGroup=us&include=hours&key={apiKey}&contentType=json";

        var weatherList = new WeatherEntry();
        string jsonData = string.Empty;

        using (var webClient = new System.Net.Http.HttpClient())
        {

            try
            {
                webClient.Timeout = new TimeSpan(0, 0, App.ConstantsVar.WeatherTimeoutSeconds);

                HttpResponseMessage response = await webClient.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                //success api return code
                    jsonData = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            { 
            };
        }

        try
        {
            weatherList = JsonConvert.DeserializeObject<WeatherEntry>(jsonData);
        }
        catch (Exception e)
        {

        }

        return weatherList;
    }

    public async Task<WeatherEntry> GetExtendedWeather(double lat, double lng, int numberOfDays = 7)
    {
        if (!App.GlobalAWSService.InternetCheck())
        {
            return null;
        }

        string startdatestr = DateTime.Now.ToString("yyyy-MM-dd");
        // The end date is numberOfDays after today; with the default of 7, the range runs from
        // today to the same weekday next week.
        string enddatestr = DateTime.Now.AddDays(numberOfDays).ToString("yyyy-MM-dd");
        string apiKey = App.ConstantsVar.WeatherAPI;
        string url = $"{App.ConstantsVar.VisualCrossingURL}/VisualCrossingWebServices/rest/services/timeline/{lat}%2C%20{lng}/{startdatestr}/{enddatestr}?unitGroup=us&include=hours&key={apiKey}&contentType=json";

        var weatherList = new WeatherEntry();
        string jsonData = string.Empty;

        using (var webClient = new System.Net.Http.HttpClient())
        {

            try
            {
                webClient.Timeout = new TimeSpan(0, 0, App.ConstantsVar.WeatherTimeoutSeconds);

                HttpResponseMessage response = await webClient.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    //success api return code
                    jsonData = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
            };
        }

        try
        {
            weatherList = JsonConvert.DeserializeObject<WeatherEntry>(jsonData);
        }
        catch (Exception e)
        {

        }

        return weatherList;
    }

    public async Task<NOAAWeather> GetNOAAWeather(double lat, double lng)
    {
        if (!App.GlobalAWSService.InternetCheck())
        {
            return null;
        }

        string apiCall = App.ConstantsVar.MarineForecastURL;

        var weatherList = new NOAAWeather();
        string jsonData = string.Empty;

        using (var webClient = new System.Net.Http.HttpClient())
        {

            try
            {
                webClient.Timeout = new TimeSpan(0, 0, App.ConstantsVar.NOAAWeatherTimeoutSeconds);
                // The position goes in the POST body as JSON serialized by Newtonsoft rather than
                // in the URL.
                NOAAPostRequest postData = new NOAAPostRequest()
                {
                    lat = lat,
                    lng = lng
                };

                HttpContent requestContent = new StringContent(JsonConvert.SerializeObject(postData), Encoding.UTF8);
                HttpResponseMessage response = await webClient.PostAsync(apiCall, requestContent);

                if (response.IsSuccessStatusCode)
                {
                    //success api return code
                    jsonData = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
            };
        }

        try
        {
            weatherList = JsonConvert.DeserializeObject<NOAAWeather>(jsonData);
        }
        catch (Exception e)
        {

        }

        return weatherList;
    }

    public async void UpdateLogWeather()
    {
        // Loads every entry returned for a null argument before any weather request is made.
        List<LogEntry> logentries = (await SqlDataStore.GetLogEntries(null)).ToList();

        foreach (var log in logentries)
        {
            // The per-entry catch keeps one failing entry from stopping the loop.
            try
            {
                // Only entries with no weather and with both Lat and Lng set are fetched, so
                // entries already filled are skipped on later runs.
                if (log.Weather == null)
                {
                    if (log.Lat != null)
                    {
                        if (log.Lng != null)
                        {
                            // Each request is awaited before the next entry, so only one is in
                            // flight at a time. If the fetch returns null, as it does when
                            // offline, the entry is saved still without weather and is tried again
                            // on a later run.
                            log.Weather = await GetHistoricalWeather(log.Lat.Value, log.Lng.Value, log.DateTicks);
                            await SqlDataStore.UpdateLogEntry(log);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
