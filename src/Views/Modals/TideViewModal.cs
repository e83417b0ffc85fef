/*
 * Builds the tide screen in code over a fresh TideViewModalViewModel. A header shows the station
 * name, current height and time, followed by a list of predictions whose items carry a time t and
 * a height v.
 */
using BrideZa.ViewModels.ModalViewModels;

namespace BrideZa.Views.Modals;

/// <summary>
/// Tide predictions of one station. Shell hands the route's "NoaaTideStation" (JSON) and
/// "startTime" (ticks) query to the view model.
/// </summary>
public class TideViewModal : ContentPage
{
    public TideViewModal()
    {
        BindingContext = new TideViewModalViewModel();
        this.SetBinding(TitleProperty, "Station.name");
        if (Application.Current != null && Application.Current.Resources.TryGetValue("PageBackgroundColor", out var pageBackground))
            BackgroundColor = (Color)pageBackground;

        var stationLabel = new Label { FontSize = 20, FontAttributes = FontAttributes.Bold };
        stationLabel.SetBinding(Label.TextProperty, "Station.name");
        var heightLabel = new Label();
        // The height is shown to one decimal: a TideHeight of 3.456 gives "Now: 3.5 ft".
        heightLabel.SetBinding(Label.TextProperty, new Binding("TideHeight", stringFormat: "Now: {0:F1} ft"));
        var timeLabel = new Label();
        timeLabel.SetBinding(Label.TextProperty, "CurrentTimeDisplay");

        var tideList = new CollectionView
        {
            EmptyView = "Loading tides...",
            ItemTemplate = new DataTemplate(() =>
            {
                var time = new Label();
                // Shows abbreviated weekday and month, day number and a 12-hour clock with AM/PM;
                // the pattern applies only when t is a DateTime.
                time.SetBinding(Label.TextProperty, new Binding("t", stringFormat: "{0:ddd MMM d h:mm tt}"));
                var height = new Label { HorizontalOptions = LayoutOptions.EndAndExpand };
                height.SetBinding(Label.TextProperty, new Binding("v", stringFormat: "{0:F1} ft"));
                return new StackLayout { Orientation = StackOrientation.Horizontal, Padding = 5, Children = { time, height } };
            })
        };
        tideList.SetBinding(ItemsView.ItemsSourceProperty, "TideData");

        // Three Auto rows size to the labels, and the Star row gives the list all remaining
        // height, so the list scrolls within the page.
        Content = new Grid
        {
            Padding = 10,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Children = { stationLabel, heightLabel, timeLabel, tideList }
        };
        // Grid children all start in row 0; these calls move every view but the station label into
        // its own row, and without them the views would overlap.
        Grid.SetRow(heightLabel, 1);
        Grid.SetRow(timeLabel, 2);
        Grid.SetRow(tideList, 3);
    }
}
