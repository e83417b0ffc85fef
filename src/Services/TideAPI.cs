/*
 * Fetches NOAA tide predictions and station lists over HTTP and stores them through the SQLite
 * datastore. GetStationTides returns cached predictions when the first and last entries fall on
 * the requested start and end days. Otherwise, when online, it downloads the range through
 * DownloadTides, which rounds each value, tags it with its station and inserts the batch.
 * DownloadTideStations stores the station list and, on an initial start, chains into
 * DownloadBackgroundTides, which fetches a year of predictions for each id in OfflineTideStations.
 * Each method catches and swallows network and parse errors.
 */
using BrideZa.Models;
using Newtonsoft.Json;
using SQLite;
using System.Net.Http;
using static System.Net.WebRequestMethods;


namespace BrideZa.Services;

public class TideAPI : ITideServices
{
    public ISQLiteDatastore SqlDataStore = null;
    /// <summary>
    /// Each id is looked up in the datastore by DownloadBackgroundTides, and a year of predictions
    /// is downloaded for each match.
    /// </summary>
    public List<string> OfflineTideStations = new List<string>() { "9465203", "9465342", "9465022", "9465261", "9464961", "9464874", "9464874",
            "9465056", "9465203", "9465265", "9465368", "9465374", "9465419", "9465396", "9464512", "9462955", "9463502", "9454050", "TWC1869",
            "TWC1867", "TWC1863", "TWC1887"};
    List<string> extra = new List<string>();


    /// <summary>
    /// All cache reads and writes go through this datastore.
    /// </summary>
    public TideAPI(ISQLiteDatastore sqlDataStore)
    { 
        SqlDataStore = sqlDataStore;
    }

    /// <summary>
    /// Get Tide Predictions for a given station. 
    /// </summary>
    /// <returns>TidePrediction List </returns>
    /// <param name="station">NoaaTideStations</param>
    /// <param name="Starttime">Starttime</param>
    /// <param name="EndTime">EndTime</param>
    /// <param name="ShortPull">Set true to only get short predictions. If false gets a year worth and returns short</param>
    public async Task<IEnumerable<TidePrediction>> GetStationTides(NoaaTideStations station, DateTime Starttime, DateTime EndTime, bool ShortPull = true)
    {
        // Starts empty, so an empty list comes back when both the cache and the download fail.
        List<TidePrediction> tides = new List<TidePrediction>();
        try
        {
            tides = await SqlDataStore.GetTidePrediction(station, Starttime, EndTime);
            // Only day-of-year numbers are compared, so a cached range is used when its first
            // prediction falls on the start day and its last on the end day. An empty result
            // throws on the index, the catch swallows it, and the code goes on to the network.
            if (tides[0].t.DayOfYear == Starttime.DayOfYear && (tides[tides.Count - 1].t.DayOfYear == EndTime.DayOfYear))
            {
                return tides;
            }
        }
        catch (Exception) { };
        try
        {
            if (App.GlobalAWSService.InternetCheck())
            {
                if (ShortPull == true)
                {
                    // With ShortPull true, a second call for 360 days from the start time begins
                    // and is not awaited; it passes false, so it starts no further call of its
                    // own.
                    GetStationTides(station, Starttime, Starttime.AddDays(360), false);
                }
                // DownloadTides returns null on failure, and the coalesce then keeps whatever the
                // cache returned.
                tides = await DownloadTides(station, Starttime, EndTime) ?? tides;
                return tides;
            }
            else
            {
                return tides;
            }
        }
        catch
        {
            return tides;
        }
    }

    /// <summary>
    /// Download tide Prediction.
    /// </summary>
    /// <returns>TidePrediction List</returns>
    /// <param name="station">NoaaTideStations</param>
    /// <param name="Starttime">Starttime</param>
    /// <param name="EndTime">EndTime</param>
    public async Task<List<TidePrediction>> DownloadTides(NoaaTideStations station, DateTime Starttime, DateTime EndTime)
    {
        // Offline callers get an empty list rather than null.
        if (App.GlobalAWSService.InternetCheck() == false)
        {
            return new List<TidePrediction>();
        }

        // Both dates are sent as yyyyMMdd, without times.
        var end_date = EndTime.ToString("yyyyMMdd");
        var start_date = Starttime.ToString("yyyyMMdd");

        var intervals = "hilo";
        var url = $"{App.ConstantsVar.NOAATidesURL}/api/prod/datagetter?product=predictions&application=BrideZa&begin_date={start_date}&end_date={end_date}&datum=MLLW&station={station.id}&time_zone=lst_ldt&units=english&interval={intervals}&format=json";
        var jsonData = string.Empty;

        using (var webClient = new HttpClient())
        {
            try
            {
                // GeneralTimeout is taken as a number of seconds.
                webClient.Timeout = new TimeSpan(0, 0, App.ConstantsVar.GeneralTimeout);
                webClient.DefaultRequestHeaders.Add("Accept", "application/json");
                HttpResponseMessage httpClient = await webClient.GetAsync(url);
                if (httpClient.IsSuccessStatusCode)
                {
                    jsonData = await httpClient.Content.ReadAsStringAsync();
                }
            }
            catch (Exception)
            {
            }
        }
        try
        {
            // jsonData stays empty when the request threw or returned a non-success status, and
            // the method then returns null.
            if (jsonData != string.Empty)
            {
                TideRoot model = JsonConvert.DeserializeObject<TideRoot>(jsonData);
                foreach (var item in model.predictions)
                {
                    item.Station = station;
                    try
                    {
                        // Values are rounded to one decimal place, for example 3.46 becomes 3.5.
                        item.v = Math.Round(item.v, 1);
                    }
                    catch (Exception) { }
                }
                // Stores the predictions tagged with their station so later GetStationTides calls
                // can find them in the cache.
                SqlDataStore.InsertTidePrediction(model.predictions);
                return model.predictions;
            }
        }
        catch (Exception)
        {
        }
        return null;
    }

    /// <summary>
    /// Requests predictions for each configured station from today to 365 days ahead; each station
    /// has its own try block, so one failure does not stop the rest.
    /// </summary>
    public async void DownloadBackgroundTides()
    {
        if (App.GlobalAWSService.InternetCheck() == false)
        {
            return;
        }
        string end_date = DateTime.Now.AddDays(365).ToString("yyyyMMdd");
        string start_date = DateTime.Now.ToString("yyyyMMdd");

        foreach (var item in OfflineTideStations)
        {
            try
            {
                // The cast needs the datastore to return a List; anything else throws, and the
                // catch skips that station.
                var stations = (List<NoaaTideStations>)await SqlDataStore.GetTideStations("", item);

                // Ids with no stored station record are skipped, so station data must already be
                // in the datastore.
                if (stations.Count > 0)
                {
                    var url = $"{App.ConstantsVar.NOAATidesURL}/api/prod/datagetter?product=predictions&application=BrideZa&begin_date={start_date}&end_date={end_date}&datum=MLLW&station={stations[0].id}&time_zone=lst_ldt&units=english&interval=hilo&format=json";
                    var jsonData = string.Empty;

                    using (var webClient = new HttpClient())
                    {
                        try
                        {
                            webClient.Timeout = new TimeSpan(0, 0, App.ConstantsVar.GeneralTimeout);
                            webClient.DefaultRequestHeaders.Add("Accept", "application/json");
                            HttpResponseMessage httpClient = await webClient.GetAsync(url);
                            if (httpClient.IsSuccessStatusCode)
                            {
                                jsonData = await httpClient.Content.ReadAsStringAsync();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    try
                    {
                        if (jsonData != string.Empty)
                        {
                            TideRoot model = JsonConvert.DeserializeObject<TideRoot>(jsonData);
                            foreach (var model2 in model.predictions)
                            {
                                model2.Station = stations[0];
                                try
                                {
                                    model2.v = Math.Round(model2.v, 1);
                                }
                                catch (Exception) { }
                            }
                            SqlDataStore.InsertTidePrediction(model.predictions);
                        }
                    }
                    catch (Exception)
                    {
                        
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Fetches the full station list for tide predictions and hands it to the datastore.
    /// </summary>
    public async void DownloadTideStations(bool initialStart = false)
    {
        if (App.GlobalAWSService.InternetCheck() == false)
        {
            return;
        }

        var url = $"{App.ConstantsVar.NOAATidesURL}/mdapi/prod/webapi/stations.json?type=tidepredictions&units=english";

        var jsonData = string.Empty;

        using (var webClient = new HttpClient())
        {
            try
            {
                webClient.Timeout = new TimeSpan(0, 0, App.ConstantsVar.GeneralTimeout);
                webClient.DefaultRequestHeaders.Add("Accept", "application/json");
                HttpResponseMessage httpClient = await webClient.GetAsync(url);
                if (httpClient.IsSuccessStatusCode)
                {
                    jsonData = await httpClient.Content.ReadAsStringAsync();
                }
            }
            catch (Exception)
            {
            }
        }
        try
        {
            // When the request failed, jsonData is empty, deserialization gives no model and
            // nothing is stored.
            var model = JsonConvert.DeserializeObject<NoaaTideRoot>(jsonData);
            if (model != null)
            {
                SqlDataStore.InsertTideStations(model.stations);
            }
        }
        catch (Exception)
        {
        }

        if (initialStart == true)
        {
            // Called only after the station list has been passed to the datastore, because
            // DownloadBackgroundTides looks each station up there.
            DownloadBackgroundTides();
        }
    }
}
