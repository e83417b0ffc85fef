/*
 * Builds the item template for the map list: each item becomes a styled Frame holding a collapsed
 * Expander, whose header shows the item's Name and a switch bound to LoadOnMap. Expanding routes
 * to Expander_ExpandedChanged and toggling routes to CheckBox_CheckedChanged, both on the page.
 * The expander body is an empty ContentView registered as "ExpanderContent" in the frame's own
 * name scope, so it can be looked up by name from that frame.
 */
namespace BrideZa.Views;

using BrideZa.Models;
using BrideZa.ViewModels;
using CommunityToolkit.Maui.Views;
using CsvHelper;
using CsvHelper.Configuration;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.UI;
using Mapsui.UI.Maui;
using Mapsui.UI.Maui.Extensions;
using Microsoft.Maui.Controls.Internals;
using Location = Microsoft.Maui.Devices.Sensors.Location;


public partial class ItemsPage : ContentPage
{
    private DataTemplate CreateMapItemTemplate()
    {
        // The factory runs once for each realized item, so every frame gets its own name scope and
        // controls, and the repeated name "ExpanderContent" never clashes between items.
        return new DataTemplate(() =>
        {
            var frame = new Frame();
            INameScope nameScope = new NameScope();
            NameScope.SetNameScope(frame, nameScope);

            var expanderContent = new ContentView { StyleId = "ExpanderContent" };
            nameScope.RegisterName("ExpanderContent", expanderContent);

            // The page's resources are checked first, then the application's; if neither has the
            // key, frameStyle stays null and the frame is left unstyled.
            Resources.TryGetValue("MapFrameStyle", out var frameStyle);
            if (frameStyle == null)
            {
                Application.Current?.Resources.TryGetValue("MapFrameStyle", out frameStyle);
            }
            frame.SetValue(VisualElement.StyleProperty, frameStyle);

            var expander = new Expander { IsExpanded = false };
            expander.ExpandedChanged += Expander_ExpandedChanged;

            // Padding is 10,8 on tablets, 5,6 on phones and zero on any other idiom.
            var header = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                Padding = DeviceInfo.Idiom == DeviceIdiom.Tablet
                    ? new Thickness(10, 8)
                    : DeviceInfo.Idiom == DeviceIdiom.Phone
                        ? new Thickness(5, 6)
                        : default,
                MinimumHeightRequest = 40
            };

            var nameLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = 18,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Microsoft.Maui.Graphics.Colors.White
            };
            nameLabel.SetBinding(Label.TextProperty, "Name");
            Grid.SetColumn(nameLabel, 0);
            header.Children.Add(nameLabel);

            var loadSwitch = new Switch
            {
                OnColor = Microsoft.Maui.Graphics.Colors.LightSeaGreen,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(loadSwitch, 1);
            loadSwitch.SetBinding(Switch.IsToggledProperty, "LoadOnMap");
            // Toggled also fires when the binding pushes a LoadOnMap value into IsToggled, not
            // only on user taps.
            loadSwitch.Toggled += CheckBox_CheckedChanged;
            header.Children.Add(loadSwitch);

            expander.Header = header;
            expander.Content = expanderContent;
            frame.Content = expander;
            return frame;
        });
    }
}
