/*
 * Shows analytics over log entries and lets the user narrow them by species, district, gear and a
 * date range. Both constructors build the view model, then InitializePage selects the first item
 * of each picker, sets a six-month range and raises the flag that lets change handlers act. Picker
 * changes store the chosen text and reload at once through LoadLogs, while date edits only update
 * the stored range until the apply button reloads. Tapping a highlight card serializes one record
 * from the view model into JSON and navigates to the entry page with it.
 */
using BrideZa.Models;
using BrideZa.Services;
using BrideZa.ViewModels;
using System.Text.Json;

namespace BrideZa.Views
{
    public partial class LogAnalyticsPage : ContentPage
    {

        /// <summary>
        /// These filter values are passed to the view model, and "All" is what they hold before the
        /// user changes a picker.
        /// </summary>
        string filteredSpecies = "All";
        string filteredDistrict = "All";
        string filteredGearType = "All";
        DateTime startDate;
        DateTime endDate;
        /// <summary>
        /// Gates every change handler. It stays false while InitializePage sets the initial picker
        /// indexes, so those assignments neither reload logs nor reset dates.
        /// </summary>
        bool delayedStartBool = false;
        public LogAnalyticsViewModel vm;
        public LogAnalyticsPage(List<LogEntry> logEntries)
        {
            InitializeComponent();
            BindingContext = vm = new LogAnalyticsViewModel(logEntries);
            InitializePage();
        }

        public LogAnalyticsPage()
        {
            InitializeComponent();
            BindingContext = vm = new LogAnalyticsViewModel();
            InitializePage();
        }

        private void InitializePage()
        {
            SpeciesPicker.SelectedIndex = 0;
            DistrictPicker.SelectedIndex = 0;
            GearPicker.SelectedIndex = 0;
            DateRangePicker.SelectedIndex = 0;
            SetDateRange(6);
            DelayedStart();
        }

        /// <summary>
        /// Sets both the local range and the view model defaults so they agree. AddMonths keeps the
        /// day of month but clamps it to the target month's length, so a range ending on a 31st can
        /// start on the 30th or 28th.
        /// </summary>
        private void SetDateRange(int months)
        {
            endDate = DateTime.Now;
            startDate = endDate.AddMonths(-months);
            StartDatePicker.Date = startDate;
            EndDatePicker.Date = endDate;
            vm.DefaultStartDate = startDate;
            vm.DefaultEndDate = endDate;
        }

        /// <summary>
        /// Called last in InitializePage, after the initial selections, so that later changes count
        /// as user input.
        /// </summary>
        private void DelayedStart()
        {
            Task.Delay(500);
            delayedStartBool = true;
        }

        /// <summary>
        /// All four tap handlers follow this pattern. The full log list goes into
        /// App.AnalyticLogEntries before navigation, and the record travels as escaped JSON in the
        /// query, with isNew interpolated as False.
        /// </summary>
        private async void LargestSet_Tapped(object sender, EventArgs e)
        {
            var jsonLogEntry = JsonSerializer.Serialize(vm.HighestSet);
            App.AnalyticLogEntries = vm.logs;
            await Shell.Current.GoToAsync($"./LogEntryPage?logEntry={Uri.EscapeDataString(jsonLogEntry)}&isNew={false}");
        }

        private async void LargestDelivery_Tapped(object sender, EventArgs e)
        {
            var jsonLogEntry = JsonSerializer.Serialize(vm.HighestDelivery);
            App.AnalyticLogEntries = vm.logs;
            await Shell.Current.GoToAsync($"./LogEntryPage?logEntry={Uri.EscapeDataString(jsonLogEntry)}&isNew={false}");
        }

        private async void TotalLogDelivery_Tapped(object sender, EventArgs e)
        {
            var jsonLogEntry = JsonSerializer.Serialize(vm.HighestDeliveryDay);
            App.AnalyticLogEntries = vm.logs;
            await Shell.Current.GoToAsync($"./LogEntryPage?logEntry={Uri.EscapeDataString(jsonLogEntry)}&isNew={false}");
        }

        private async void TotalLogSets_Tapped(object sender, EventArgs e)
        {
            var jsonLogEntry = JsonSerializer.Serialize(vm.HighestSetDay);
            App.AnalyticLogEntries = vm.logs;
            await Shell.Current.GoToAsync($"./LogEntryPage?logEntry={Uri.EscapeDataString(jsonLogEntry)}&isNew={false}");
        }

        void SpeciesPicker_SelectedIndexChanged(object sender, EventArgs e)
        {

            if (delayedStartBool)
            {
                // SelectedItem is cast to string, so the picker items must be strings.
                Picker picker = (Picker)sender;
                filteredSpecies = (string)picker.SelectedItem;
                LoadLogs();
            }
        }

        void DistrictPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (delayedStartBool)
            {
                Picker picker = (Picker)sender;
                filteredDistrict = (string)picker.SelectedItem;
                LoadLogs();
            }
        }

        void GearPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (delayedStartBool)
            {
                Picker picker = (Picker)sender;
                filteredGearType = (string)picker.SelectedItem;
                LoadLogs();
            }
        }

        /// <summary>
        /// A manual date edit switches the range picker to Custom (index 4) and stores the new
        /// date. Nothing reloads until ApplyDateFilter_Clicked.
        /// </summary>
        private void DateRange_DateSelected(object sender, DateChangedEventArgs e)
        {
            if (delayedStartBool)
            {
                DateRangePicker.SelectedIndex = 4;
                if (sender == StartDatePicker)
                {
                    startDate = e.NewDate.Value;
                }
                else if(sender == EndDatePicker)
                {
                    endDate = e.NewDate.Value;
                }
            }
        }

        private void DateRangePicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!delayedStartBool) return;
            // These indexes must match the order of items in DateRangePicker. Case 4 keeps
            // whatever dates the user picked.
            switch (DateRangePicker.SelectedIndex)
            {
                case 0: // 6 Months
                    SetDateRange(6);
                    break;
                case 1: // 3 Months
                    SetDateRange(3);
                    break;
                case 2: // 1 Month
                    SetDateRange(1);
                    break;
                case 3: // 1 Week
                    // Unlike SetDateRange, the week and all-time cases set only the local range
                    // and pickers, leaving the view model defaults as they were.
                    endDate = DateTime.Now;
                    startDate = endDate.AddDays(-7);
                    StartDatePicker.Date = startDate;
                    EndDatePicker.Date = endDate;
                    break;
                case 4: // Custom
                    break;
                case 5: // All Time
                    endDate = DateTime.Now;
                    // DateTime.MinValue lets the start of the range reach back as far as DateTime
                    // allows.
                    startDate = DateTime.MinValue;
                    StartDatePicker.Date = startDate;
                    EndDatePicker.Date = endDate;
                    break;
            }
        }

        private void ApplyDateFilter_Clicked(object sender, EventArgs e)
        {
            if (delayedStartBool)
            {                               
                LoadLogs();
            }
        }

        /// <summary>
        /// Sends all current filters and the range together, so each trigger reuses whatever the
        /// other fields already hold.
        /// </summary>
        void LoadLogs()
        {
            vm.LoadFilteredLogs(filteredSpecies, filteredDistrict, filteredGearType, startDate, endDate);
        }

    }

}
