/*
 * Runs a countdown watch alarm. StartorResetAlarm sets an end time countdownValue minutes ahead
 * and starts a 100 ms dispatcher timer whose ticks recompute the remaining time and raise
 * TimerUpdated. When the remaining time reaches zero, the alarm prompts the user and, if the
 * prompt is unanswered after five seconds, plays a looping sound. ContinueWatchTimer is the shared
 * switch: clearing it through StopClock or a Stop answer makes the next tick end the timer. Each
 * start, reset or stop is logged newest-first in ResetHistory.
 */
using System;
using System.Threading.Tasks;
using Plugin.SimpleAudioPlayer;
using BrideZa.Models;
using System.Collections.ObjectModel;

namespace BrideZa.Services;

public class WatchAlarmService
{
    public event EventHandler TimerUpdated;
    public event EventHandler HistoryUpdated;
    public bool WatchAlarmRunning = false;
    public DateTime WatchAlarmEndTime = DateTime.Now;
    public TimeSpan TimerCount = new TimeSpan();
    bool ClockRunning = false;
    public int countdownValue = 15;
    public ObservableCollection<WatchAlarm> ResetHistory = new ObservableCollection<WatchAlarm>();

    public bool ContinueWatchTimer = true;

    public WatchAlarmService()
    {
        
    }

    /// <summary>
    /// The first tick sets ClockRunning, and only a tick that sees ContinueWatchTimer false clears
    /// it, so a second call while a timer is alive returns without adding another.
    /// </summary>
    public void StartTimer()
    {
        // Don't start another clock if one is already running
        if (this.ClockRunning)
        {
            return;
        }

        var application = Application.Current;
        if (application == null)
            return;

        // Run a continuous timer that will check if the clock need to be updated on the Board page
        application.Dispatcher.StartTimer(TimeSpan.FromMilliseconds(100), () =>
        {
            // Returning true keeps the dispatcher timer alive for another 100 ms; returning false
            // ends it.
            if (ContinueWatchTimer == true)
            {
                // Fire and Forget Method
                Task.Run(() =>
                {
                    // TimerCount is negative while time remains, for example -00:04:59.3 with five
                    // minutes left. TimeSpan parts truncate toward zero, so Hours, Minutes and
                    // Seconds are all 0 for any value strictly between -1 s and +1 s. That window
                    // lasts about two seconds, roughly twenty ticks, during which StartAlarm is
                    // queued repeatedly and its alarmRinging check lets only the first call
                    // through.
                    TimerCount = DateTime.Now - App.WatchAlarmTimer.WatchAlarmEndTime;
                    ClockRunning = true;
                    App.WatchAlarmTimer.WatchAlarmRunning = true;

                    // Fire Timer at end of run
                    if (TimerCount.Hours == 0 && TimerCount.Minutes == 0 && TimerCount.Seconds == 0)
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            StartAlarm();
                        });
                    }

                    // Raised from the thread-pool task, so handlers that touch the UI must marshal
                    // to the main thread themselves.
                    this.TimerUpdated(this, new EventArgs());
                });
                return true;
            }
            else
            {
                ClockRunning = false;
                return false;
            }
        });
    }

    /// <summary>
    /// Stops any playing sound at once. The timer itself ends on its next tick, and history records
    /// Stopped only if the watch was still set to run.
    /// </summary>
    public void StopClock()
    {
        player?.Stop();
        if (ContinueWatchTimer == true)
        {
            ContinueWatchTimer = false;
            AddWatchHistory("Stopped");
        }

    }

    /// <summary>
    /// The prompt and the 5 second wait race: if it is answered within 5 seconds, the cleared
    /// alarmRinging skips the sound; otherwise the sound starts looping.
    /// </summary>
    public async void StartAlarm()
    {
        if (alarmRinging == true)
            return;

        alarmRinging = true;

        DisplayTimerAlert();

        await Task.Delay(5000);

        if (alarmRinging == true)
        {
            AddWatchHistory("Alarm Sounding");
            player = CrossSimpleAudioPlayer.Current;

            if (App.AppSettings != null && App.AppSettings.BetaOptions == true)
            {
                // The sound file depends on the BetaOptions setting. With Loop set, the sound
                // repeats until Stop is called by StopClock or by answering the prompt.
                player.Load("I Wanna Rock.mp3");
            }
            else
            {
                player.Load("alarmSound.wav");
            } 
            player.Loop = true;
            player.Play();
        }
    }

    // Prompt with an alert
    private async void DisplayTimerAlert()
    {
        // DisplayAlert returns true for Reset and false for Stop. Assigning the result to
        // ContinueWatchTimer makes a Stop answer end the timer on its next tick.
        ContinueWatchTimer = await Application.Current.MainPage.DisplayAlert("Watch Alarm", "Would you like to reset the alarm?", "Reset", "Stop");

        player?.Stop();
        alarmRinging = false;
        if (ContinueWatchTimer == true)
        {
            StartorResetAlarm();
        }
        else
        {
            AddWatchHistory("Stopped");
        }
    }

    public void StartorResetAlarm()
    {
        // ClockRunning tells a restart of a live timer (Reset) apart from a first start (Start).
        if (ClockRunning)
        {
            AddWatchHistory("Reset");
        }
        else
        {
            AddWatchHistory("Start");
        }
        ContinueWatchTimer = true;
        // With countdownValue 15, the end time is 15 minutes from now. StartTimer then does
        // nothing if a timer is already ticking, and that timer picks up the new end time on its
        // next tick.
        TimerCount = new TimeSpan(0,countdownValue,0);
        App.WatchAlarmTimer.WatchAlarmEndTime = DateTime.Now.AddMinutes(countdownValue);
        StartTimer();
    }

    private ISimpleAudioPlayer player;
    public bool alarmRinging;

    private void AddWatchHistory(string Type)
    {
        WatchAlarm entry = new WatchAlarm()
        {
            Type = Type,
            Counter = countdownValue
        };

        // Inserting at index 0 keeps the newest entry first; Counter records the countdown length
        // in effect at that moment.
        ResetHistory.Insert(0, entry);
    }

    /// <summary>
    /// Repeats the StartTimer tick body as a method with the dispatcher-timer return contract: true
    /// to keep ticking, false after clearing ClockRunning.
    /// </summary>
    private bool frs()
    {
        if (ContinueWatchTimer == true)
        {
            // Fire and Forget Method
            Task.Run(() =>
            {                
                TimerCount = DateTime.Now - App.WatchAlarmTimer.WatchAlarmEndTime;
                ClockRunning = true;
                App.WatchAlarmTimer.WatchAlarmRunning = true;

                // Fire Timer at end of run
                if (TimerCount.Hours == 0 && TimerCount.Minutes == 0 && TimerCount.Seconds == 0)
                    {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        StartAlarm();
                });
                    }

                this.TimerUpdated(this, new EventArgs());
            });
            return true;
        }
        else
        {
            ClockRunning = false;
            return false;
        }
    }
}
