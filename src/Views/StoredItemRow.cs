namespace BrideZa.Views;

/// <summary>
/// The row of the stored boundaries and routes lists: name and description, tapped to open the
/// item, and a switch that chooses whether it is drawn on the map.
/// </summary>
public static class StoredItemRow
{
    public static DataTemplate Template(EventHandler<TappedEventArgs> tapped, EventHandler<ToggledEventArgs> toggled) => new(() =>
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += tapped;
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");

        var name = new Label { FontSize = 18 };
        name.SetBinding(Label.TextProperty, "Name");
        var description = new Label { FontSize = 13 };
        description.SetBinding(Label.TextProperty, "Description");

        var loadOnMap = new Switch { HorizontalOptions = LayoutOptions.EndAndExpand, VerticalOptions = LayoutOptions.Center };
        loadOnMap.SetBinding(Switch.IsToggledProperty, "LoadOnMap");
        loadOnMap.Toggled += toggled;

        var text = new StackLayout { Children = { name, description } };
        text.GestureRecognizers.Add(tap);
        return new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Padding = 10,
            Children = { text, loadOnMap }
        };
    });
}
