/*
 * Exposes the app-wide watch alarm timer to a modal view. Every property reads and writes
 * App.WatchAlarmTimer directly, so the countdown, the remaining time and the reset history are
 * shared state rather than copies held here. Timer and history events from the shared timer become
 * property-change notifications, so bindings re-read the current values.
 */
using BrideZa.Models;
using System;
using System.Collections.ObjectModel;

namespace BrideZa.ViewModels.ModalViewModels
{
    public class WatchAlarmControlViewModel : BaseViewModel
    {

        public int CountdownValue
        {

            get { return App.WatchAlarmTimer.countdownValue; }
            set
            {

                App.WatchAlarmTimer.countdownValue = value;

                OnPropertyChanged("CountdownValue");
            }
        }
        private ObservableCollection<WatchAlarm> resethistory = new ObservableCollection<WatchAlarm>();

        public ObservableCollection<WatchAlarm> Resethistory
        {
            get { return App.WatchAlarmTimer.ResetHistory; }
            set
            {

                App.WatchAlarmTimer.ResetHistory = value;

                OnPropertyChanged("Resethistory");

            }
        }
        public TimeSpan TimerCount
        {
            get { return App.WatchAlarmTimer.TimerCount; }
            set
            {

                App.WatchAlarmTimer.TimerCount = value;

                OnPropertyChanged("TimerCount");

            }


        }

        public WatchAlarmControlViewModel()
        {

            // These handlers are removed by Unsubscribe when the modal is closed.
            App.WatchAlarmTimer.TimerUpdated += WatchAlarmTimer_TimerUpdated;
            App.WatchAlarmTimer.HistoryUpdated += WatchAlarmTimer_HistoryUpdated;

            // If an alarm is already running, the remaining time is restored and the timer
            // restarted. The method then returns, so the idle default below is skipped.
            if (App.WatchAlarmTimer.WatchAlarmRunning == true)
            {
                // This is the end time minus now, so it is the time the alarm still has
                // left.
                TimerCount = App.WatchAlarmTimer.WatchAlarmEndTime - DateTime.Now;


                App.WatchAlarmTimer.StartTimer();
                return;
            }

            


            // Idle case: shows the full countdown, so a CountdownValue of 15 gives 00:15:00.
            TimerCount = new TimeSpan(hours: 0, minutes: CountdownValue, seconds: 0);



        }

        public void Unsubscribe()
        {
            App.WatchAlarmTimer.TimerUpdated -= WatchAlarmTimer_TimerUpdated;
            App.WatchAlarmTimer.HistoryUpdated -= WatchAlarmTimer_HistoryUpdated;
        }

        private void WatchAlarmTimer_HistoryUpdated(object? sender, EventArgs e)
        {
            OnPropertyChanged("Resethistory");
        }

        /// <summary>
        /// Raises the notification only; bindings then re-read TimerCount from the shared timer.
        /// </summary>
        private void WatchAlarmTimer_TimerUpdated(object? sender, EventArgs e)
        {
            OnPropertyChanged("TimerCount");
        }
    }
}
