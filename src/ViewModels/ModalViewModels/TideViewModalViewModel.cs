/*
 * Loads tide predictions for a NOAA station over a date window and turns them into a dense chart
 * series. The navigation query or the constructor sets the station and dates, and LoadStationID
 * then fetches the predictions. BuildChartData fills in one point per minute between neighbouring
 * predictions along a cosine curve. A 10-second timer calls UpdateTimeDisplay, which refreshes the
 * clock text, takes TideHeight from the chart point nearest to now and can reload a fresh window
 * after the date changes.
 */
using System.Web;
using BrideZa.Models;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CoordinateSharp.Formatters;

namespace BrideZa.ViewModels.ModalViewModels
{
    public class TideViewModalViewModel : BaseViewModel, IQueryAttributable
    {
        /// <summary>
        /// Raised at the end of BuildChartData, after TideChartData and TideHeight have been
        /// updated.
        /// </summary>
        public EventHandler<EventArgs> TidesChanged;

        public bool UpdateTidesOnDayChange;

        bool DoneLoading;

        System.Timers.Timer _queryTimer;

        BrideZa.Models.NoaaTideStations _Station;
        public BrideZa.Models.NoaaTideStations Station
        {
            get { return _Station; }
            set
            {
                _Station = value;
                OnPropertyChanged(nameof(Station));
            }
        }

        DateTime startDate = DateTime.Now;
        public DateTime StartDate
        {
            get { return startDate; }
            set
            {
                startDate = value;
                OnPropertyChanged(nameof(StartDate));
            }
        }

        DateTime endDate = DateTime.Now.AddDays(7);
        public DateTime EndDate
        {
            get { return endDate; }
            set
            {
                endDate = value;
                OnPropertyChanged(nameof(EndDate));
            }
        }

        double _tideHeight;
        public double TideHeight
        {
            get { return _tideHeight; }
            set
            {
                _tideHeight = value;
                OnPropertyChanged(nameof(TideHeight));
            }
        }

        IEnumerable<TidePrediction> tideData = new List<TidePrediction>();

        public IEnumerable<TidePrediction> TideData
        {
            get { return tideData; }
            set
            {
                tideData = value;
                OnPropertyChanged(nameof(TideData));
            }
        }

        ObservableCollection<TidePrediction> tideChartData = new ObservableCollection<TidePrediction>();
        public ObservableCollection<TidePrediction> TideChartData
        {
            get { return tideChartData; }
            set
            {
                tideChartData = value;
                OnPropertyChanged(nameof(TideChartData));
            }
        }

        private string currentTimeDisplay = DateTime.Now.ToString();

        public string CurrentTimeDisplay
        {
            get { return currentTimeDisplay; }
            set
            {
                currentTimeDisplay = value;
                OnPropertyChanged(nameof(CurrentTimeDisplay));
            }
        }

        private void UpdateTimeDisplay()
        {
            try
            {
                CurrentTimeDisplay = DateTime.Now.ToString();

                // Find the tide prediction whose time is closest to "now"
                var now = DateTime.Now;
                // Orders every chart point by its absolute distance from now in seconds. With an
                // empty chart, FirstOrDefault yields null and TideHeight keeps its old value. When
                // now falls inside the charted window, the per-minute points keep the chosen
                // height within about half a minute of now.
                var closestPrediction = TideChartData
                    .OrderBy(t => Math.Abs((t.t - now).TotalSeconds))
                    .FirstOrDefault();

                // Set TideHeight from that closest prediction
                if (closestPrediction != null)
                {
                    TideHeight = closestPrediction.v;
                }

                // Reload the station data when the day changes
                if (UpdateTidesOnDayChange)
                {
                    // Only the day of year is compared, so the check fires on the first tick after
                    // midnight. The window then becomes now to now plus one day, and the station
                    // is reloaded.
                    if (StartDate.DayOfYear != DateTime.Now.DayOfYear)
                    {
                        StartDate = DateTime.Now;
                        EndDate = DateTime.Now.AddDays(1);
                        LoadStationID();
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        public TideViewModalViewModel()
        {
            
        }
        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            if (query.ContainsKey("startTime"))
            {
                // startTime carries DateTime ticks as a URL-encoded string. The window always
                // spans one day, starting from that value, or from now when the key is absent.
                StartDate = new DateTime(long.Parse(HttpUtility.UrlDecode(query["startTime"] as string)));
                EndDate = StartDate.AddDays(1);
            }
            else
            {
                StartDate = DateTime.Now;
                EndDate = StartDate.AddDays(1);
            }

            // Unlike startTime, NoaaTideStation is read without a key check, so it must be
            // present. If the JSON yields null, nothing is loaded, but the timer below still
            // starts.
            string tidestation = HttpUtility.UrlDecode(query["NoaaTideStation"] as string);
            Station = Newtonsoft.Json.JsonConvert.DeserializeObject<NoaaTideStations>(tidestation);

            if (Station != null)
            {
                Title = Station.name;
                LoadStationID();
            }

            // A new timer is created on every call and the previous one is stopped. Elapsed runs on a
            // thread-pool thread, so property changes are raised off the UI thread.
            _queryTimer?.Stop();
            _queryTimer?.Dispose();
            System.Timers.Timer t = new System.Timers.Timer(10000); // 10,000 ms = 10 s
            t.Elapsed += (sender, e) =>
            {
                UpdateTimeDisplay();
            };
            _queryTimer = t;
            t.Start();

        }

        /// <summary>
        /// Without a startTime, the field initializers stand, which gives a window from
        /// construction time to seven days later.
        /// </summary>
        public TideViewModalViewModel(NoaaTideStations station, DateTime? startTime)
        {

            if (startTime.HasValue)
            {
                StartDate = startTime.Value;
                EndDate = StartDate.AddDays(1);

            }

            Station = station;


            Title = station.name;

            if (station != null)
            {
                LoadStationID();

            }

            System.Timers.Timer t = new System.Timers.Timer(10000); // 10,000 ms = 10 s
            t.Elapsed += (sender, e) =>
            {
                UpdateTimeDisplay();
            };
            t.Start();


        }

        public async void LoadStationID()
        {
            try
            {
                // The fetch must finish before the chart is rebuilt from its result. An exception
                // from either step ends in a single alert.
                TideData = await App.TideAPI.GetStationTides(Station, StartDate, EndDate, true);
                BuildChartData((List<TidePrediction>)TideData); //This contains just 2 points per day, so we need to draw the in between
            }
            catch (Exception)
            {
                await Application.Current.MainPage.DisplayAlert("Tide Error", "Unable to load tides at this time.", "Ok");

            }

        }


        private void BuildChartData(List<TidePrediction> tides)
        {
            // The same collection instance is cleared and refilled, so bindings see removals and
            // additions rather than a new object.
            TideChartData.Clear();

            // Each adjacent pair of predictions forms one segment, so fewer than two predictions
            // give an empty chart.
            for (int i = 0; i < tides.Count-1; i++)
            {
                //Get the current point and the next
                DateTime startDate = tides[i].t;
                DateTime endDate = tides[i+1].t;

                double startHeight = tides[i].v;
                double endHeight = tides[i + 1].v;

                var minutes = endDate - startDate;
                var minCount = minutes.TotalMinutes;


                // Emits one point per minute from the segment start; a 6-hour segment gives 360
                // points. The end time is not emitted here but becomes j = 0 of the next segment,
                // so the list's final prediction is never added.
                for (int j = 0; j < minCount; j++)
                {
                    var new_date = startDate.AddMinutes(j);

                    // fraction of the way between startDate and endDate
                    double fraction = ((new_date - startDate).TotalHours) / (endDate - startDate).TotalHours;

                    // the cosine formula
                    // shiftedFraction goes from PI..2PI
                    double shiftedFraction = (Math.PI * (fraction + 1));

                    // Worked example: start 2.0, end 0.0 and fraction 0.5 give shiftedFraction
                    // 1.5π, cos 0, factor 0.5 and a height of 1.0. At fraction 0, cos(π) is -1, so
                    // the height equals startHeight; the curve is flat at both ends and steepest
                    // in the middle.
                    double tideheight = startHeight + (endHeight - startHeight) * ((Math.Cos(shiftedFraction) + 1) / 2);

                    tideheight = tideheight.Round(1);


                    TidePrediction tideInfo = new TidePrediction
                    {
                        t = new_date,
                        v = tideheight
                    };
                    tideChartData.Add(tideInfo);
                }

            }


            OnPropertyChanged("TideChartData");

            // Runs straight after the rebuild, so TideHeight reflects the new data without waiting
            // for the next timer tick.
            UpdateTimeDisplay();

            DoneLoading = true;

            TidesChanged?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Keeps the current StartDate and EndDate and reloads for the new station; Title is not
        /// updated.
        /// </summary>
        public void LoadNewStation(NoaaTideStations newStation)
        {
            Station = newStation;
            LoadStationID();
        }
    }

}
