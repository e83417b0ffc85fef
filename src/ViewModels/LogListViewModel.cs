/*
 * Lists log entries from the SQLite store, opens a tapped entry in LogEntryPage, and exports logs
 * as a CSV file shared through the system share sheet. SaveCSV flattens each log into one row per
 * catch, or a single row when the log has no catches, writes the rows under MyDocuments and then
 * opens sharing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using BrideZa.Models;
using BrideZa.Views;
using System.Text.Json;

using Microsoft.Maui.ApplicationModel.DataTransfer;
using CsvHelper;
using System.Globalization;
using System.ComponentModel;
using Newtonsoft.Json;
using Microsoft.Maui.Platform;

namespace BrideZa.ViewModels
{
    public class LogListViewModel : BaseViewModel
    {
        public Command<LogEntry> ItemTapped { get; }
        public LogListViewModel()
        {
            Title = "Logs";

            // Bound to list taps; the command passes the tapped LogEntry to OnItemSelected.
            ItemTapped = new Command<LogEntry>(OnItemSelected);
        }

        public async Task<IEnumerable<LogEntry>> LoadLogs(string searchString = null)
        {
            // A null search string is passed through to the store unchanged.
            var data = await SqlDataStore.GetLogEntries(searchString);  
            return data;
        }

        async void OnItemSelected(LogEntry item)
        {
            // A null item, as when a selection is cleared, opens nothing.
            if (item == null)
                return;
                // The whole entry is sent as escaped JSON in the navigation query string (so '&', '+'
                // and '#' in its text survive) and isNew is false, so the page opens it for editing.
                string itemSerialized = System.Text.Json.JsonSerializer.Serialize(item);
                    await Shell.Current.GoToAsync($"./{nameof(LogEntryPage)}?logEntry={Uri.EscapeDataString(itemSerialized)}&isNew={false}");
        }

        /// <summary>
        /// This is async void, so callers can't await it or see its errors; every failure ends in
        /// the alert below instead.
        /// </summary>
        public async void SaveCSV(List<LogEntry> logs)
        {
            try
            {
                List<CSVLogs> logsCSV = new List<CSVLogs>();
                foreach (var log in logs)
                {
                    // Only the first weather day gives the description and wind; without weather
                    // (or without a wind speed) they are left blank and 0.
                    string weather;
                    double wind;
                    if (log.Weather != null) {
                         // A Weather with an empty days list throws here and ends in the error
                         // alert.
                         weather = log.Weather.days[0].description??"";
                         wind = log.Weather.days[0].windspeed ?? 0;
                    }else
                    {
                        weather = "";
                        wind = 0;
                    }
                    // A log with catches yields one row per catch, repeating the log's own fields
                    // on each row.
                    if (log.Catches.Count > 0)
                    {
                        foreach (var c in log.Catches)
                        {
                            // CatchUnit receives the catch's species.
                            CSVLogs csvlog = new CSVLogs
                            {
                                Name = log.Name,
                                Lat = log.Lat,
                                Lng = log.Lng,
                                CatchCount = c.Count,
                                CatchDescription = c.Description,
                                CatchName = c.Name,
                                CatchType = c.Type,
                                CatchUnit = c.Species,
                                DateTicks = log.DateTicks,
                                District = log.District,
                                Tags = log.Tags,
                                TextBody = log.TextBody,
                                Weather = weather,
                                Wind = wind
                            };
                            logsCSV.Add(csvlog);
                        }
                    }
                    else
                    {
                        // The catch columns stay at their defaults for a log with no catches.
                        CSVLogs csvlog = new CSVLogs
                        {
                            Name = log.Name,
                            Lat = log.Lat,
                            Lng = log.Lng,
                            DateTicks = log.DateTicks,
                            District = log.District,
                            Tags = log.Tags,
                            TextBody = log.TextBody,
                            Weather = weather,
                            Wind = wind
                        };
                        logsCSV.Add(csvlog);
                    }
                }

                // The file name is fixed, so each export overwrites the previous file.
                string csvfile = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "BrideZaLogs.csv");

                using (var writer = new StreamWriter(csvfile))
                using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, false))
                {
                    // CsvHelper writes a header row from the CSVLogs properties, then one row per
                    // record. The using blocks flush and close the file before sharing starts.
                    csv.WriteRecords(logsCSV);
                }
                await Share.RequestAsync(new ShareFileRequest
                {
                    Title = "BrideZaLogs",
                    File = new ShareFile(csvfile, "text/csv")
                });
            }
            catch (Exception ex)
            {
                // Any failure, whether in building, writing or sharing, shows the same alert; the
                // exception itself is not shown.
                await Application.Current.MainPage.DisplayAlert("Error", "Failed to save CSV file.", "Ok");
            }

        }
    }
}
