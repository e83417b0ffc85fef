/*
 * Builds the watch alarm modal in code. A WatchAlarmControlViewModel supplies the countdown text,
 * the minutes entry and the reset history through bindings. The two buttons call
 * App.WatchAlarmTimer directly rather than going through the view model. The view model is
 * unsubscribed once the page is no longer in the navigation stack.
 */
using BrideZa.ViewModels.ModalViewModels;

namespace BrideZa.Views.Modals;

/// <summary>
/// The watch alarm: its countdown, the start/reset and stop controls of App.WatchAlarmTimer, and
/// the reset history.
/// </summary>
public class WatchAlarmControlModal : ContentPage
{
    public WatchAlarmControlModal()
    {
        BindingContext = new WatchAlarmControlViewModel();
        Title = "Watch Alarm";
        // Without a running app or that resource key the page keeps its default background; the
        // cast assumes the resource holds a Color.
        if (Application.Current != null && Application.Current.Resources.TryGetValue("PageBackgroundColor", out var pageBackground))
            BackgroundColor = (Color)pageBackground;

        var timerLabel = new Label { FontSize = 40, HorizontalOptions = LayoutOptions.Center };
        // For a TimeSpan TimerCount the escaped colons are literal, so 1 h 5 min 9 s shows as
        // 01:05:09.
        timerLabel.SetBinding(Label.TextProperty, new Binding("TimerCount", stringFormat: "{0:hh\\:mm\\:ss}"));

        var countdownEntry = new Entry { Keyboard = Keyboard.Numeric, HorizontalOptions = LayoutOptions.EndAndExpand, WidthRequest = 80 };
        // Entry.Text binds two-way by default, so typed minutes flow back into CountdownValue.
        countdownEntry.SetBinding(Entry.TextProperty, "CountdownValue");

        var startButton = new Button { Text = "Start / Reset" };
        startButton.Clicked += (s, e) => App.WatchAlarmTimer.StartorResetAlarm();
        var stopButton = new Button { Text = "Stop" };
        stopButton.Clicked += (s, e) => App.WatchAlarmTimer.StopClock();

        var history = new CollectionView
        {
            EmptyView = "No resets yet.",
            ItemTemplate = new DataTemplate(() =>
            {
                var type = new Label();
                type.SetBinding(Label.TextProperty, "Type");
                var counter = new Label { HorizontalOptions = LayoutOptions.EndAndExpand };
                // A Counter of 15 shows as "15 min".
                counter.SetBinding(Label.TextProperty, new Binding("Counter", stringFormat: "{0} min"));
                return new StackLayout { Orientation = StackOrientation.Horizontal, Padding = 5, Children = { type, counter } };
            })
        };
        history.SetBinding(ItemsView.ItemsSourceProperty, "Resethistory");

        Content = new StackLayout
        {
            Padding = 10,
            Spacing = 10,
            Children =
            {
                timerLabel,
                new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children = { new Label { Text = "Countdown (minutes)", VerticalOptions = LayoutOptions.Center }, countdownEntry }
                },
                startButton,
                stopButton,
                new Label { Text = "History", FontSize = 18 },
                history
            }
        };
    }

    // A closed modal stops listening to the app-wide timer; one covered by another page keeps it.
    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        if (!Navigation.NavigationStack.Contains(this))
            ((WatchAlarmControlViewModel)BindingContext).Unsubscribe();
    }
}
