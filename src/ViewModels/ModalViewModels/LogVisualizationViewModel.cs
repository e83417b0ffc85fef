using System.Collections.ObjectModel;
using BrideZa.Models;
using Microsoft.Maui.ApplicationModel;

namespace BrideZa.ViewModels.ModalViewModels
{
    /// <summary>
    /// The app's log entries as they are raised through App.ApplicationLogHandler, newest first;
    /// none are added while paused.
    /// </summary>
    public class LogVisualizationViewModel : BaseViewModel
    {
        public ObservableCollection<ApplicationLogEntry> LogEntries { get; } = new ObservableCollection<ApplicationLogEntry>();

        public bool Paused { get; set; }

        public LogVisualizationViewModel()
        {
            Title = "Application Log";
            App.ApplicationLogHandler += LogEntryRaised;
        }

        void LogEntryRaised(object sender, ApplicationLogEntry entry)
        {
            if (Paused)
                return;
            // The list is bound, so it changes on the main thread.
            MainThread.BeginInvokeOnMainThread(() => LogEntries.Insert(0, entry));
        }
    }
}
