/*
 * Builds catch statistics and chart series from a list of log entries for display through data
 * binding. The logs come from the constructor or, on Shell navigation, from App.LogAnalyticsData,
 * and they are reversed before use. LoadFilteredLogs narrows them by date into filteredLogs.
 * LoadLogs then clears every total, record and chart through ResetAnalyticsData and walks
 * filteredLogs once in PopulateFilteredData, which applies the district, species and gear filters
 * and hands each matching catch to ProcessSetData or ProcessDeliveryData. The species, district
 * and gear option lists are filled during that walk and are not cleared between loads, so their
 * options keep growing.
 */
using BrideZa.Models;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;

namespace BrideZa.ViewModels
{
    /// <summary>
    /// Shell calls ApplyQueryAttributes when it navigates to a page using this view model, but the
    /// query values themselves are never read.
    /// </summary>
    public class LogAnalyticsViewModel: BaseViewModel, IQueryAttributable
    {
        // Observable collections for data binding to charts
        ObservableCollection<ChartInfo> deliveryChart = new ObservableCollection<ChartInfo>();
        /// <summary>
        /// Holds one point per log whose matching delivery catches sum to more than zero, with that
        /// sum as the value; UpdateChartData fills it.
        /// </summary>
        public ObservableCollection<ChartInfo> DeliveryChart
        {
            get { return deliveryChart; }
            set
            {
                deliveryChart = value;
                OnPropertyChanged(nameof(DeliveryChart));
            }
        }

        ObservableCollection<ChartInfo> deliveryCumulativeChart = new ObservableCollection<ChartInfo>();
        /// <summary>
        /// Holds one point per matching delivery catch, carrying the running TotalDeliveries after
        /// that catch was added: deliveries of 4 then 6 give points 4 and 10.
        /// </summary>
        public ObservableCollection<ChartInfo> DeliveryCumulativeChart
        {
            get { return deliveryCumulativeChart; }
            set
            {
                deliveryCumulativeChart = value;
                OnPropertyChanged(nameof(DeliveryCumulativeChart));
            }
        }

        ObservableCollection<ChartInfo> setChart = new ObservableCollection<ChartInfo>();
        /// <summary>
        /// Works like DeliveryChart for set catches: one point per log with a non-zero set total.
        /// </summary>
        public ObservableCollection<ChartInfo> SetChart
        {
            get { return setChart; }
            set
            {
                setChart = value;
                OnPropertyChanged(nameof(SetChart));
            }
        }

        ObservableCollection<ChartInfo> setCumulativeChart = new ObservableCollection<ChartInfo>();
        public ObservableCollection<ChartInfo> SetCumulativeChart
        {
            get { return setCumulativeChart; }
            set
            {
                setCumulativeChart = value;
                OnPropertyChanged(nameof(SetCumulativeChart));
            }
        }

        ObservableCollection<ChartInfo> weatherChart = new ObservableCollection<ChartInfo>();
        /// <summary>
        /// Holds the wind speed of each log's first weather day, one point per matching set catch,
        /// so a log with two set catches adds two points; the value is 0 when the wind can't be
        /// read.
        /// </summary>
        public ObservableCollection<ChartInfo> WeatherSetChart
        {
            get { return weatherChart; }
            set
            {
                weatherChart = value;
                OnPropertyChanged(nameof(WeatherSetChart));
            }
        }

        ObservableCollection<ChartInfo> weatherDeliveryChart = new ObservableCollection<ChartInfo>();
        /// <summary>
        /// Holds the same wind series as WeatherSetChart, with one point per matching delivery
        /// catch.
        /// </summary>
        public ObservableCollection<ChartInfo> WeatherDeliveryChart
        {
            get { return weatherDeliveryChart; }
            set
            {
                weatherDeliveryChart = value;
                OnPropertyChanged(nameof(WeatherDeliveryChart));
            }
        }

        /// <summary>
        /// Evaluated when the view model is built, giving six months before that moment; the end
        /// date below is that moment itself.
        /// </summary>
        DateTime defaultStartDate = DateTime.Now.AddMonths(-6);
        public DateTime DefaultStartDate
        {
            get { return defaultStartDate; }
            set
            {
                defaultStartDate = value;
                OnPropertyChanged(nameof(DefaultStartDate));
            }
        }

        DateTime defaultEndDate = DateTime.Now;
        public DateTime DefaultEndDate
        {
            get { return defaultEndDate; }
            set
            {
                defaultEndDate = value;
                OnPropertyChanged(nameof(DefaultEndDate));
            }
        }

        // Member variables for logs and analytics
        public List<LogEntry> logs;
        /// <summary>
        /// Holds the logs that passed the date filter. It starts as the same list object as logs,
        /// and LoadFilteredLogs replaces it with a new list.
        /// </summary>
        private List<LogEntry> filteredLogs;

        // Encapsulated fields for analytics
        int logsAnalyzed;
        public int LogsAnalyzed
        {
            get { return logsAnalyzed; }
            set
            {
                logsAnalyzed = value;
                OnPropertyChanged(nameof(LogsAnalyzed));
            }
        }

        int logsWithCatch;
        /// <summary>
        /// Counts delivery catch items, not logs: a log with two matching deliveries adds 2.
        /// </summary>
        public int LogsWithCatch
        {
            get { return logsWithCatch; }
            set
            {
                logsWithCatch = value;
                OnPropertyChanged(nameof(LogsWithCatch));
            }
        }

        int logsWithSets;
        /// <summary>
        /// Counts set catch items in the same way, not logs.
        /// </summary>
        public int LogsWithSets
        {
            get { return logsWithSets; }
            set
            {
                logsWithSets = value;
                OnPropertyChanged(nameof(LogsWithSets));
            }
        }

        int numberofDeliviers;
        /// <summary>
        /// Raised once per matching delivery catch, alongside LogsWithCatch, so the two hold the
        /// same count after a load.
        /// </summary>
        public int NumberofDeliveries
        {
            get { return numberofDeliviers; }
            set
            {
                numberofDeliviers = value;
                OnPropertyChanged(nameof(NumberofDeliveries));
            }
        }

        int totalCatchSets;
        public int TotalCatchSets
        {
            get { return totalCatchSets; }
            set
            {
                totalCatchSets = value;
                OnPropertyChanged(nameof(TotalCatchSets));
            }
        }

        int totalDeliveries;
        public int TotalDeliveries
        {
            get { return totalDeliveries; }
            set
            {
                totalDeliveries = value;
                OnPropertyChanged(nameof(TotalDeliveries));
            }
        }

        LogEntry highestSet;
        /// <summary>
        /// Holds the count behind HighestSet. ResetAnalyticsData leaves it alone, but nulling
        /// HighestSet makes the next set replace it anyway.
        /// </summary>
        int highestSetCount;
        public LogEntry HighestSet
        {
            get { return highestSet; }
            set
            {
                highestSet = value;
                OnPropertyChanged(nameof(HighestSet));
            }
        }

        LogEntry highestDelivery;
        int highestDeliveryCount;
        public LogEntry HighestDelivery
        {
            get { return highestDelivery; }
            set
            {
                highestDelivery = value;
                OnPropertyChanged(nameof(HighestDelivery));
            }
        }

        /// <summary>
        /// Filter options, where "All" is the value the filters treat as no filter. Entries are
        /// added as logs are walked, and ResetAnalyticsData never clears them.
        /// </summary>
        ObservableCollection<string> speciesList = new ObservableCollection<string> { "All" };
        public ObservableCollection<string> SpeciesList
        {
            get { return speciesList; }
            set
            {
                speciesList = value;
                OnPropertyChanged(nameof(SpeciesList));
            }
        }

        ObservableCollection<string> districtList = new ObservableCollection<string> { "All" };
        public ObservableCollection<string> DistrictList
        {
            get { return districtList; }
            set
            {
                districtList = value;
                OnPropertyChanged(nameof(DistrictList));
            }
        }

        LogEntry highestDeliveryDay;
        /// <summary>
        /// The log whose matching delivery catches have the largest sum, with that sum in
        /// HighestDeliveryDayCount; the total is per log, not per calendar day.
        /// </summary>
        public LogEntry HighestDeliveryDay
        {
            get { return highestDeliveryDay; }
            set
            {
                highestDeliveryDay = value;
                OnPropertyChanged(nameof(HighestDeliveryDay));
            }
        }

        LogEntry highestSetDay;
        public LogEntry HighestSetDay
        {
            get { return highestSetDay; }
            set
            {
                highestSetDay = value;
                OnPropertyChanged(nameof(HighestSetDay));
            }
        }

        int highestSetDayCount;
        public int HighestSetDayCount
        {
            get { return highestSetDayCount; }
            set
            {
                highestSetDayCount = value;
                OnPropertyChanged(nameof(HighestSetDayCount));
            }
        }

        int highestDeliveryDayCount;
        public int HighestDeliveryDayCount
        {
            get { return highestDeliveryDayCount; }
            set
            {
                highestDeliveryDayCount = value;
                OnPropertyChanged(nameof(HighestDeliveryDayCount));
            }
        }

        int gearDescriptionCatch;
        /// <summary>
        /// Counts catch items that passed the species and gear filters, of any type, including
        /// items that are neither sets nor deliveries.
        /// </summary>
        public int GearDescriptionCatch
        {
            get { return gearDescriptionCatch; }
            set
            {
                gearDescriptionCatch = value;
                OnPropertyChanged(nameof(GearDescriptionCatch));
            }
        }

        ObservableCollection<string> gearDescriptions = new ObservableCollection<string> { "All" };
        public ObservableCollection<string> GearDescriptions
        {
            get { return gearDescriptions; }
            set
            {
                gearDescriptions = value;
                OnPropertyChanged(nameof(GearDescriptions));
            }
        }

        /// <summary>
        /// Sums the positive opener spans of the logs that were walked.
        /// </summary>
        private TimeSpan hoursOpenned = new TimeSpan(0);

        public TimeSpan HoursOpenned
        {
            get { return hoursOpenned; }
            set
            {
                hoursOpenned = value;
                OnPropertyChanged(nameof(HoursOpenned));
                // OpenedTimeString is derived from this field, so it needs its own change notice.
                OnPropertyChanged(nameof(OpenedTimeString));
            }
        }

        public string OpenedTimeString
        {
            get
            {
                // Gives total hours to two decimals using Math.Round's default rounding, formatted
                // in the current culture: 2 h 20 min is 2.3333 h and shows as 2.33.
                return Math.Round(hoursOpenned.TotalHours, 2).ToString();
            }
        }


        // Constructors
        public LogAnalyticsViewModel(List<LogEntry> logEntries)
        {
            logs = logEntries;
            // Reverses the caller's list in place, so the caller sees the new order too. The
            // analysis walks logs in this reversed order, which decides ties and the order of
            // chart points.
            logs.Reverse();
            filteredLogs = logs;
            // Analyzes every log with no filters; no date range is applied on this path.
            LoadLogs();
        }

        public LogAnalyticsViewModel()
        {
            logs = new List<LogEntry>();
            // Stays empty until ApplyQueryAttributes supplies the logs.
            filteredLogs = logs;
        }

        // Query attributes to apply on page load
        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            // The serialized copy in App.LogAnalyticsData is cleared right after reading, so it
            // isn't kept.
            logs = JsonConvert.DeserializeObject<List<LogEntry>>(App.LogAnalyticsData);
            if (logs == null)
            {
                // Used when deserialization yields null; in that case the shared list object
                // itself is reversed below.
                logs = App.AnalyticLogEntries;
            }
            //delete App.LogAnalyticsData
            App.LogAnalyticsData = "";

            // The list is reversed on every navigation to the page, before the first analysis
            // runs.
            logs.Reverse();
            filteredLogs = logs;
            LoadLogs();
        }

        // Method to filter logs and analyze
        public void LoadFilteredLogs(string filterSpecies = "All", string filterDisctrict = "All", string filteredGearType = "All", DateTime startDate = default, DateTime endDate = default)
        {
            // A default start date means no lower bound.
            if (startDate == default(DateTime))
            {
                startDate = DateTime.MinValue;
            }
            if (endDate == default(DateTime))
            {
                endDate = DateTime.MaxValue;
            }
            else
            {
                // Moves the end to the last second of its day so that day's logs are kept: an end
                // of 14:30 becomes 23:59:59 of the same day. The start is used as given, time of
                // day included.
                endDate = endDate.Date.AddDays(1).AddSeconds(-1);
            }
            // Both ends are inclusive. Filtering always starts from the full logs list, so both
            // narrowing and widening the range work.
            filteredLogs = logs.Where(log => log.DateTicks >= startDate && log.DateTicks <= endDate).ToList();
            LoadLogs(filterSpecies, filterDisctrict, filteredGearType);
        }

        /// <summary>
        /// Re-runs the analysis over the current filteredLogs; call LoadFilteredLogs first to
        /// change the date range.
        /// </summary>
        public void LoadLogs(string filterSpecies = "All", string filterDisctrict = "All", string filteredGearType = "All")
        {
            ResetAnalyticsData();
            PopulateFilteredData(filterSpecies, filterDisctrict, filteredGearType);
        }

        /// <summary>
        /// Clears every total, record and chart so that one load's figures don't add to the last's;
        /// the filter option lists are left as they are.
        /// </summary>
        private void ResetAnalyticsData()
        {
            TotalCatchSets = 0;
            LogsWithSets = 0;
            LogsWithCatch = 0;
            TotalDeliveries = 0;
            NumberofDeliveries = 0;
            HighestDeliveryDayCount = 0;
            HighestSetDayCount = 0;
            HoursOpenned = new TimeSpan(0);
            SetChart.Clear();
            DeliveryChart.Clear();
            SetCumulativeChart.Clear();
            DeliveryCumulativeChart.Clear();
            WeatherSetChart.Clear();
            WeatherDeliveryChart.Clear();
            // Null records make the next set or delivery win, whatever stale value highestSetCount
            // and highestDeliveryCount still hold.
            HighestSet = null;
            HighestDelivery = null;
            HighestSetDay = null;
            HighestDeliveryDay = null;
            GearDescriptionCatch = 0;
        }

        private void PopulateFilteredData(string filterSpecies, string filterDisctrict, string filteredGearType)
        {
            // Counts every log in the date range, including the ones the district filter skips
            // below.
            LogsAnalyzed = filteredLogs.Count;
            if (LogsAnalyzed > 0)
            {
                foreach (var log in filteredLogs)
                {
                    // Logs outside the district are skipped entirely, so they add no options and
                    // no opener time.
                    if (filterDisctrict == "All" || log.District == filterDisctrict)
                    {
                        // These are per-log sums of matching set and delivery counts; despite the
                        // names, each log gets its own sums.
                        var tempHighestSetDay = 0;
                        var tempHighestDeliveryDay = 0;

                        // Options come only from logs that pass the date and district filters.
                        if (!DistrictList.Contains(log.District))
                        {
                            DistrictList.Add(log.District);
                        }

                        foreach (var catchItem in log.Catches)
                        {
                            if (!SpeciesList.Contains(catchItem.Species))
                            {
                                SpeciesList.Add(catchItem.Species);
                            }

                            if (!GearDescriptions.Contains(catchItem.GearDescription))
                            {
                                GearDescriptions.Add(catchItem.GearDescription);
                            }

                            // The species and gear filters act per catch item, after its values
                            // were added to the option lists, so catches that are filtered out
                            // still supply options.
                            if (filterSpecies == "All" || catchItem.Species == filterSpecies)
                            {
                                if (filteredGearType == "All" || catchItem.GearDescription == filteredGearType)
                                {
                                    GearDescriptionCatch++;
                                    // Matches the type without regard to case. A type other than
                                    // SET or DELIVERY is counted in GearDescriptionCatch but goes
                                    // into no total or chart.
                                    if (catchItem.Type.ToUpper() == "SET")
                                    {
                                        ProcessSetData(log, catchItem, ref tempHighestSetDay);
                                    }
                                    else if (catchItem.Type.ToUpper() == "DELIVERY")
                                    {
                                        ProcessDeliveryData(log, catchItem, ref tempHighestDeliveryDay);
                                    }
                                }
                            }
                        }

                        // Opener time is added for each log in the district, whether or not any of
                        // its catches matched.
                        ProcessOpenerTime(log);
                        // Runs after all of the log's catches so the per-log sums are complete:
                        // sets of 10 and 5 in one log give one SetChart point of 15.
                        UpdateChartData(log, tempHighestDeliveryDay, tempHighestSetDay);
                        UpdateHighestLogEntries(log, tempHighestSetDay, tempHighestDeliveryDay);
                    }
                }
            }
        }

        private void ProcessSetData(LogEntry log, Catch catchItem, ref int tempHighestSetDay)
        {
            LogsWithSets++;
            // Replaced when this set counts more than the best set so far; on a tie the earlier
            // log keeps the record.
            if (HighestSet == null || highestSetCount < catchItem.Count)
            {
                HighestSet = log;
                highestSetCount = catchItem.Count;
            }
            // Together with the per-log sum, this adds the same count to both the overall total
            // and this log's total.
            TotalCatchSets += catchItem.Count;
            tempHighestSetDay += catchItem.Count;
            SetCumulativeChart.Add(new ChartInfo { Catch = TotalCatchSets, Date = log.DateTicks.ToString("HH:mm MM/dd") });
            try
            {
                // Any failure reading the wind (no weather, no days, or no wind speed value) lands
                // in the catch below and plots 0, so the wind series keeps one point per set
                // catch.
                WeatherSetChart.Add(new ChartInfo { Date = log.DateTicks.ToString("HH:mm MM/dd"), Catch = (double)log.Weather.days[0].windspeed.Value });
            }
            catch
            {
                WeatherSetChart.Add(new ChartInfo { Date = log.DateTicks.ToString("HH:mm MM/dd"), Catch = 0 });
            }
        }

        private void ProcessDeliveryData(LogEntry log, Catch catchItem, ref int tempHighestDeliveryDay)
        {
            LogsWithCatch++;
            // Uses a strict comparison, so on a tie the earlier log keeps the record.
            if (HighestDelivery == null || highestDeliveryCount < catchItem.Count)
            {
                HighestDelivery = log;
                highestDeliveryCount = catchItem.Count;
            }
            NumberofDeliveries++;
            TotalDeliveries += catchItem.Count;
            tempHighestDeliveryDay += catchItem.Count;
            DeliveryCumulativeChart.Add(new ChartInfo { Catch = TotalDeliveries, Date = log.DateTicks.ToString("HH:mm MM/dd") });
            try
            {
                WeatherDeliveryChart.Add(new ChartInfo { Date = log.DateTicks.ToString("HH:mm MM/dd"), Catch = (double)log.Weather.days[0].windspeed.Value });
            }
            catch
            {
                WeatherDeliveryChart.Add(new ChartInfo { Date = log.DateTicks.ToString("HH:mm MM/dd"), Catch = 0 });
            }
        }

        private void ProcessOpenerTime(LogEntry log)
        {
            // Only positive spans count; an end equal to or before the start adds nothing.
            if (log.OpenerEnd.Ticks > log.OpenerStart.Ticks)
            {
                TimeSpan tempTime = new TimeSpan(log.OpenerEnd.Ticks - log.OpenerStart.Ticks);
                HoursOpenned = HoursOpenned.Add(tempTime);
            }
        }

        private void UpdateChartData(LogEntry log, int tempHighestDeliveryDay, int tempHighestSetDay)
        {
            // A log with no matching total in a series adds no point to that series.
            if (tempHighestDeliveryDay != 0)
            {
                DeliveryChart.Add(new ChartInfo { Date = log.DateTicks.ToString("HH:mm MM/dd"), Catch = tempHighestDeliveryDay });
            }
            if (tempHighestSetDay != 0)
            {
                SetChart.Add(new ChartInfo { Date = log.DateTicks.ToString("HH:mm MM/dd"), Catch = tempHighestSetDay });
            }
        }

        private void UpdateHighestLogEntries(LogEntry log, int tempHighestSetDay, int tempHighestDeliveryDay)
        {
            // Compares strictly against a count reset to 0, so a log with no matching sets never
            // becomes HighestSetDay, and on a tie the earlier log stays.
            if (tempHighestSetDay > HighestSetDayCount)
            {
                HighestSetDayCount = tempHighestSetDay;
                HighestSetDay = log;
            }
            if (tempHighestDeliveryDay > HighestDeliveryDayCount)
            {
                HighestDeliveryDayCount = tempHighestDeliveryDay;
                HighestDeliveryDay = log;
            }
        }
    }


}
