/*
 * Builds the data template for each nearby-item row on the map page: a dark rounded frame holding
 * the item's name, its state beneath it, and its distance on the right. Tapping a row raises the
 * page's tap handler, with the row's bound item carried as the command parameter.
 */
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace BrideZa.Views;

public partial class MapPage : ContentPage
{
    private DataTemplate CreateNearbyItemTemplate()
    {
        // The factory runs once per displayed item, so each row gets its own frame, labels and
        // gesture recognizer.
        return new DataTemplate(() =>
        {
            var frame = new Frame
            {
                Margin = new Thickness(0, 5),
                Padding = new Thickness(10),
                BackgroundColor = Color.FromArgb("#303030"),
                CornerRadius = 8,
                HasShadow = false,
                BorderColor = Colors.DarkGray
            };

            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += TapGestureRecognizer_Tapped;
            // Binding to "." targets the row's whole binding context, so the tap carries the item
            // object itself rather than one of its properties.
            tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            frame.GestureRecognizers.Add(tapGesture);

            // The star column takes the width that is left for name and state, while the auto
            // column shrinks to fit the distance text.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                }
            };

            var nameLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("name"));
            Grid.SetColumn(nameLabel, 0);
            Grid.SetRow(nameLabel, 0);
            grid.Children.Add(nameLabel);

            var stateLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = Colors.LightGray
            };
            stateLabel.SetBinding(Label.TextProperty, new Binding("state"));
            Grid.SetColumn(stateLabel, 0);
            Grid.SetRow(stateLabel, 1);
            grid.Children.Add(stateLabel);

            var distanceLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = Colors.LightCyan,
                VerticalOptions = LayoutOptions.Center
            };
            // The format appends the unit to the bound value, so a Distance of 12.5 shows as
            // "12.5nm".
            distanceLabel.SetBinding(Label.TextProperty, new Binding("Distance", stringFormat: "{0}nm"));
            Grid.SetColumn(distanceLabel, 1);
            Grid.SetRow(distanceLabel, 0);
            // Spanning both rows lets the centered distance sit level with the middle of the name
            // and state stack.
            Grid.SetRowSpan(distanceLabel, 2);
            grid.Children.Add(distanceLabel);

            frame.Content = grid;
            return frame;
        });
    }
}
